/*
 * Hosts the cloud pane view model as the pane's data context and hands first-responder requests to
 * that view model whenever it implements IResponder.
 */
using TELTATRO.AppKit;
using TELTATRO.CloudWpfKit.ViewModels;
using TELTATRO.WpfKit;

namespace TELTATRO.CloudWpfKit.CloudPane
{
   public partial class CloudPaneView : PaneView
   {
      public CloudPaneView(CloudPaneViewModel cloudPaneViewModel)
      {
         InitializeComponent();

         DataContext = cloudPaneViewModel;
         HelpSystemCSHID = "TorbeTra_Central_Window_Pane";
      }

      public override IResponder GetFirstResponder()
      {
         // Otherwise the base pane chooses the responder.
         if (DataContext is IResponder r)
            return r;

         return base.GetFirstResponder();
      }
   }
}

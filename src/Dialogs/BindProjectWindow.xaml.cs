/*
 * Hosts a dialog around its view model. The view model becomes the DataContext, and its
 * RequestWindowClose event sets the dialog result and closes the window.
 */
using System.Windows;
using TELTATRO.CloudWpfKit.ViewModels;

namespace TELTATRO.CloudWpfKit.Dialogs
{
  using WpfKit;

  public partial class BindProjectWindow : WpfDialog
  {
    public BindProjectWindowViewModel BindProjectWindowViewModel { get; private set; }

    public BindProjectWindow(BindProjectWindowViewModel bindProjectWindowViewModel)
    {
      HelpSystemCSHID = "Bind_Project_Dialog_Central";

      BindProjectWindowViewModel = bindProjectWindowViewModel;

      DataContext = bindProjectWindowViewModel;
      BindProjectWindowViewModel.RequestWindowClose +=
        RequestWindowCloseHandler;

      InitializeComponent();
    }
    
    void RequestWindowCloseHandler(object c, bool? success)
    {
      // The view model's nullable result becomes the dialog's return value. WPF allows setting
      // DialogResult only on a window opened with ShowDialog.
      DialogResult = success;
      Close();
    }
  }
}

/*
 * Defines the Home toolbar button. It passes the given command to ToolBarButtonViewModel, sets its
 * tooltip in the constructor, and returns a fixed vector path string as its icon and a static
 * title as its menu text.
 */
using System.Windows.Input;
using TELTATRO.WpfKit.PaneViews.WebBrowser.ViewModels;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit.ViewModels.CloudPaneToolbarViewModels
{
    public class HomeCommandViewModel : ToolBarButtonViewModel
    {
        public override string ImageSource { get; protected set; }
        public override string MenuTitle { get { return HomeString; } }
        public override string IconPath { get { return "M958,406.6L570.2,45.2c-19.6-22.3-47.9-35.1-77.9-35.2c-29.6,0-57.8,12.7-76.6,33.8L42.3,406.4c-18.6,19-24,46.8-13.7,71.3c10.3,24.6,34.2,40,60.9,40h33.6v368.7c0,57.2,45.7,103.6,102.9,103.6h160.3c20.8,0,39.3-16.8,39.3-37.6V707.2c0-10.4,6.9-19.8,17.3-19.8h113.2c10.4,0,18.4,9.3,18.4,19.8v245.2c0,20.8,17.4,37.6,38.2,37.6h160.3c57.2,0,104-46.4,104-103.6V517.7h33.5c26.6,0,50.4-15.4,60.8-39.8C981.7,453.4,976.4,425.7,958,406.6L958,406.6z"; } }

        /// <summary>
        /// Both static strings are computed once, when the type is first initialized, and every
        /// instance shares them.
        /// </summary>
        static readonly string HomeString = S.Get(132, "Home");
        static readonly string ToolTip = S.Get(133, "Show home / dashboard");

        public HomeCommandViewModel(ICommand command) : base(command)
        {
            ToolTipText = ToolTip;
        }
    }
}

/*
 * Exposes one bindable Address string for a web browser pane; its setter raises change
 * notification through SetProperty.
 */
using System.Diagnostics.CodeAnalysis;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class CloudPaneWebBrowserViewModel : ViewModelBase
    {
        string address;
        public string Address
        {
            get => address;
            set => SetProperty(ref address, value, nameof(Address));
        }
    }
}

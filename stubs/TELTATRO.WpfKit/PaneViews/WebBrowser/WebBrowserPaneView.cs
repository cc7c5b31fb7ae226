// Stand-in for the host's WPF kit (TELTATRO.WpfKit): the pane that hosts a web browser.
using System.Windows;
using System.Windows.Controls;
using TELTATRO.AppKit.WebBrowser;

namespace TELTATRO.WpfKit.PaneViews.WebBrowser
{
	public class WebBrowserPaneView : UserControl
	{
		public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(nameof(Address), typeof(string), typeof(WebBrowserPaneView));

		public string Address
		{
			get => (string)GetValue(AddressProperty);
			set => SetValue(AddressProperty, value);
		}

		public IWebBrowser WebBrowser { get; set; }
	}
}

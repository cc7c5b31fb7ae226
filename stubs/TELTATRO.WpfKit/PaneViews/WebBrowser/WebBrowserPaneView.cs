// Stand-in for the host's WPF kit (TELTATRO.WpfKit): the pane that hosts a web browser. The sign-in
// web page is not rebuilt: the pane shows a plain form (user name, password, sign in) whose browser
// signs in on the online service's replacement and shows the service's message when it refuses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELTATRO.AppKit.WebBrowser;

namespace TELTATRO.WpfKit.PaneViews.WebBrowser
{
	public class WebBrowserPaneView : UserControl
	{
		public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(nameof(Address), typeof(string), typeof(WebBrowserPaneView));

		public WebBrowserPaneView()
		{
			var browser = new SignInBrowser(() => Address);
			WebBrowser = browser;
			var userName = new TextBox();
			var password = new PasswordBox();
			var message = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
			var signIn = new Button { Content = "Sign in", IsDefault = true, Margin = new Thickness(0, 8, 0, 8) };
			signIn.Click += async (s, e) => message.Text = await browser.SignIn(userName.Text, password.Password) ?? "";
			var form = new StackPanel { Margin = new Thickness(24), MaxWidth = 320 };
			form.Children.Add(new Label { Content = "User name", Target = userName });
			form.Children.Add(userName);
			form.Children.Add(new Label { Content = "Password", Target = password });
			form.Children.Add(password);
			form.Children.Add(signIn);
			form.Children.Add(message);
			Content = form;
		}

		public string Address
		{
			get => (string)GetValue(AddressProperty);
			set => SetValue(AddressProperty, value);
		}

		public IWebBrowser WebBrowser { get; set; }
	}
}

/*
 * Shows a modal WPF dialog that hosts a web browser for signing in. It listens for a message from
 * page script that reports a login. When one arrives, it reads the bearer and refresh token
 * cookies for the reported host and passes the session to the view model. The view model then
 * raises a close request, which the dialog sends through its Dispatcher and turns into its
 * DialogResult.
 */
using TELTATRO.CloudApiKit.Models;
using TELTATRO.WpfKit;
using TELTATRO.WpfKit.Extensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CoreKit;
using TELTATRO.AppKit.WebBrowser;

namespace TELTATRO.CloudWpfKit.Controls.TitleBarAccount;

public partial class CentralLoginDialog : WpfDialog
{
    public CentralLoginDialog(CentralLoginDialogViewModel viewModel)
    {
        // The view model is assigned before InitializeComponent, so XAML bindings resolve against
        // it from the start.
        ViewModel = viewModel;
        DataContext = ViewModel;

        //IF VIEWMODEL ASKS TO CLOSE THE DIALOG
        viewModel.RequestWindowClose += (_, result) => Dispatcher.InvokeWithAccess(() =>
        {
            // The event can come from the async script callback after an await, so closing is
            // routed through the window's Dispatcher.
            OnRequestWindowClose(_, result);
        });

        InitializeComponent();
    }

    public CentralLoginDialogViewModel ViewModel { get; }

    private void OnRequestWindowClose(object c, bool? result)
    {
        DialogResult = result;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Clearing DataContext on closing detaches the bindings from the view model, which
        // outlives the window.
        DataContext = null;
    }

    private void WindowLoadedHandler(object sender, RoutedEventArgs e)
    {
        // The handler is unsubscribed first, so browser setup runs only once for this window.
        Loaded -= WindowLoadedHandler;

        HideMinimizeAndMaximizeButtons();

        InitializeBrowser(BrowserPanel.WebBrowser);

        _ = Keyboard.Focus(BrowserPanel);
    }

    private void InitializeBrowser(IWebBrowser browser)
    {
        // Local storage is cleared so state stored by an earlier sign-in does not carry into this
        // one.
        browser.ClearLocalStorage();

        var bs = new WebBrowserScript { Version = 3 };
        bs.DataReceived += async (_, e) =>
        {
            dynamic data = e.Data;

            // Only messages whose type is "login" and that carry an auth object are handled; any
            // other message is ignored.
            if (DynamicHelper.HasProperty(data, "type")
                && data.type as string == "login"
                && DynamicHelper.HasProperty(data, "auth"))
            {
                CloudAuthSession authSession = DynamicJsonHelper.Convert<CloudAuthSession>(data.auth);
                // DnsSafeHost drops any port, so a host of "a.b:8443" gives "a.b". Cookie domains
                // are then compared case-insensitively.
                var domain = new Uri("https://" + authSession.Host).DnsSafeHost;
                var cookies = await browser.ReadCookiesAsync();
                var bearerToken = cookies.FirstOrDefault(c => c.Name == "__Host-BearerToken" && c.Domain.EqualsIgnoreCase(domain));
                var refreshToken = cookies.FirstOrDefault(c => c.Name == "__Host-RefreshToken" && c.Domain.EqualsIgnoreCase(domain));

                // A missing cookie leaves the token null; a cookie that is present is
                // URL-unescaped before it is stored.
                authSession.AccessToken = bearerToken?.Value != null ? Uri.UnescapeDataString(bearerToken.Value) : null;
                authSession.RefreshToken = refreshToken?.Value != null ? Uri.UnescapeDataString(refreshToken.Value) : null;

                ViewModel.SetAuthSession(browser.Address, authSession);
            }
        };

        // The script object is exposed to page script under this name, and that is how the login
        // message reaches DataReceived.
        browser.ObjectForScriptingName = "mcBrowserHost";
        browser.ObjectForScripting = bs;
    }
}

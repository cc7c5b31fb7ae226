/*
 * Holds the login dialog's state: window size, a debug flag, the selected server and the browser
 * address derived from it. The shared server model is read and written directly. SetAuthSession
 * turns the first reported session into a CloudLoginResult and writes the subdomain and API URL
 * back to the shared model. It then raises RequestWindowClose with true.
 */
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;
using System;
using System.Collections.Generic;

namespace TELTATRO.CloudWpfKit.Controls.TitleBarAccount;

public class CentralLoginDialogViewModel : ViewModelBase, IRequestWindowClose
{
    public int MinHeight { get; } = 500;
    public int MinWidth { get; } = 500;

    private readonly DraneMexModel draneMexModel;
    private int height = 800;
    private int width = 1000;

    public CentralLoginDialogViewModel(DraneMexModel draneMexModel)
    {
        this.draneMexModel = draneMexModel;
        // Assigning through the property setter also computes BrowserAddress from the current
        // server, so the browser opens on that server's portal.
        SelectedServer = draneMexModel.SelectedServer;
        IsDebug = GlobalVariables.DebugMode;
    }

    public event EventHandler<bool?> RequestWindowClose;

    public CloudLoginResult LoginResult { get; set; }

    public IEnumerable<DraneMexServerModel> AvailableServers => draneMexModel.ServerAddresses.Servers;

    public DraneMexServerModel SelectedServer
    {
        get => draneMexModel.SelectedServer;
        set
        {
            draneMexModel.SelectedServer = value;
            BrowserAddress = new DraneMexServerSubdomainModel(SelectedServer).Portal;
            OnPropertyChanged("SelectedServer");
        }
    }

    private string browserAddress;
    public string BrowserAddress
    {
        get => browserAddress;
        set => SetProperty(ref browserAddress, value);
    }

    private bool isDebug;
    public bool IsDebug
    {
        get => isDebug;
        set => SetProperty(ref isDebug, value);
    }

    public int Height
    {
        get => height;
        set => SetProperty(ref height, value);
    }

    public int Width
    {
        get => width;
        set => SetProperty(ref width, value);
    }

    private void CloseWindow(bool? result)
    {
        RequestWindowClose?.Invoke(this, result);
    }

    public void SetAuthSession(string browserUrl, CloudAuthSession authSession)
    {
        // Only the first login message creates a result; later messages are ignored once
        // LoginResult is set.
        if (LoginResult is null)
        {
            var host = authSession.Host;
            // For the host "eu.h.net" the subdomain is "eu"; a host with no dot gives an empty
            // subdomain.
            var i = host.IndexOf(".");
            var subDomain = i > -1 ? host.Substring(0, i) : string.Empty;
            var url = new Uri(browserUrl);
            var api = url.Scheme + "://" + authSession.Host + "/";
            LoginResult = new CloudLoginResult { AuthSession = authSession, ApiUrl = api };
            draneMexModel.SelectedServerSubdomain.Subdomain = subDomain;
            draneMexModel.SelectedServerSubdomain.Api = api;
            CloseWindow(true);
        }
    }
}

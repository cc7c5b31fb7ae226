/*
 * Exposes the image locations used by the cloud pane's commands and branding as plain strings.
 * Each field is computed once, when the class is first used, by wrapping a resources: path in a
 * Url and taking its ToString result, so views can bind to a string rather than a Url.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit {
  public static class CloudPaneResourceUrls {
    public static string LoginImage = new Url(@"resources:Images/Commands/CloudLoginCommand.png").ToString();
    public static string LogoutImage = new Url(@"resources:Images/Commands/CloudLogoutCommand.png").ToString();
    public static string BindProjectImage = new Url(@"resources:Images/Commands/BindProjectToCloudCommand.png").ToString();
    public static string ImportProjectImage = new Url(@"resources:Images/Commands/ImportProjectFromCloudCommand.png").ToString();
    public static string SyncProjectImage = new Url(@"resources:Images/Commands/CloudSyncCommand.png").ToString();
    public static string RefreshImage = new Url(@"resources:Images/Commands/ViewRefreshCommand.Image.png").ToString();
    /// <summary>
    /// This logo image lies directly under Images, unlike the command images, which live under
    /// Images/Commands.
    /// </summary>
    public static string CentralLogoImage = new Url(@"resources:Images/TorbeTraCentralIconBlue.png").ToString();
    public static string PushImage = new Url(@"resources:Images/Commands/CloudPushCommand.png").ToString();
    public static string UnbindImage = new Url(@"resources:Images/Commands/CloudUnbindCommand.png").ToString();
    public static string PortalImage = new Url(@"resources:Images/Commands/CloudPortalCommand.png").ToString();
  }
}

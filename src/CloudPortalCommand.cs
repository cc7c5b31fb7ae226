/*
 * Gives the portal-opening command its menu title, tooltip and image; it holds no state, so each
 * property is computed again on every read.
 */
using System.Drawing;
using System.Resources;
using TELTATRO.AppKit;
using TELTATRO.AppKit.ApplicationResources.Shared;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    /// <summary>
    /// Summary description for CloudPortalCommand.
    /// </summary>
    public class CloudPortalCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(6, "Open Portal");
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(7, "Open the TorbeTra Central portal");
            }
        }

        public override Image Image
        {
            get
            {
                // The image is requested from ExternalImageManager on every read, using the portal
                // address in CloudPaneResourceUrls.
                return ExternalImageManager.GetTransparentImage(new Url(CloudPaneResourceUrls.PortalImage), false);
            }
        }
    }
}

/*
 * Provides the refresh command's title, tooltip and image; the title and tooltip use separate
 * keys, 8 and 9, although both default to the same text.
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
    /// Summary description for CloudRefreshCommand.
    /// </summary>
    public class CloudRefreshCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(8, "Refresh");
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(9, "Refresh");
            }
        }

        public override Image Image
        {
            get
            {
                // Uses the same refresh image address as the project-info refresh command.
                return ExternalImageManager.GetTransparentImage(new Url(CloudPaneResourceUrls.RefreshImage), false);
            }
        }
    }
}

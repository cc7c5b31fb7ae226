/*
 * Provides the title, tooltip and image for refreshing project properties; it shares its image
 * with CloudRefreshCommand, so the two differ only in their text keys and tooltip default.
 */
using System.Drawing;
using System.Resources;
using TELTATRO.AppKit;
using TELTATRO.AppKit.ApplicationResources.Shared;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    public class CloudRefreshProjectInfoCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(10, "Refresh");
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(11, "Refresh the project properties");
            }
        }

        public override Image Image
        {
            get
            {
                return ExternalImageManager.GetTransparentImage(new Url(CloudPaneResourceUrls.RefreshImage), false);
            }
        }
    }
}

/*
 * Provides the import command's title, tooltip and image, and shows it as text only; every
 * property is recomputed on each read.
 */
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.AppKit.ApplicationResources.Shared;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    public class ImportProjectFromCloudCommand : Command
    {

        public override string MenuTitle
        {
            get
            {
                return S.Get(14, "Import");
            }
        }

        public override ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                // With Text style a toolbar item shows the title without the image returned by
                // Image.
                return ToolStripItemDisplayStyle.Text;
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(15, "Import a project from TorbeTra Central");
            }
        }

        public override Image Image
        {
            get
            {
                // Built from the import image resource address on each read.
                return ExternalImageManager.GetTransparentImage(new Url(CloudPaneResourceUrls.ImportProjectImage), false);
            }
        }
    }
}

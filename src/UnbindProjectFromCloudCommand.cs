/*
 * Provides the unbind command's title, tooltip and image; it is the only one of these commands
 * that sets ImageAndText.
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
    /// <summary>
    /// Summary description for UnbindProjectFromCloudCommand.
    /// </summary>
    public class UnbindProjectFromCloudCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(18, "Unbind");
            }
        }

        public override ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                // ImageAndText makes a toolbar item draw the unbind image beside the title, unlike
                // the Text style used by push and import.
                return ToolStripItemDisplayStyle.ImageAndText;
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(19, "Remove TorbeTra Central bindings from project");
            }
        }

        public override Image Image
        {
            get
            {
                // Requested again from ExternalImageManager each time the property is read.
                return ExternalImageManager.GetTransparentImage(new Url(CloudPaneResourceUrls.UnbindImage), false);
            }
        }
    }
}

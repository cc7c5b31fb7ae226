/*
 * Overrides only presentation properties of a command (title, tool tip, display style and image)
 * to describe the bind action.
 */
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using System.Drawing;
using System.Windows.Forms;

namespace TELTATRO.CloudWpfKit
{
    public class BindProjectToCloudCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get( 45, "Bind" );
            }
        }

        public override ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                // Showing image and text places the menu title beside the image defined below.
                return ToolStripItemDisplayStyle.ImageAndText;
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get( 46, "Upload this project to TorbeTra Central" );
            }
        }

        public override Image Image
        {
            get
            {
                // Each read requests the image again from the shared image manager, wrapping the
                // resource URL string in a Url.
                return AppKit.ApplicationResources.Shared.ExternalImageManager.GetTransparentImage( new Url( CloudPaneResourceUrls.BindProjectImage ), false );
            }
        }
    }
}

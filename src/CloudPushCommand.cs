/*
 * Provides the push command's title, tooltip and image, all computed on each read with no stored
 * state.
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
    /// Summary description for CloudPushCommand.
    /// </summary>
    public class CloudPushCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(12, "Push");
            }
        }

        /// <summary>
        /// With Text style a toolbar item shows only the title, even though an Image is also
        /// supplied below.
        /// </summary>
        public override ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                return ToolStripItemDisplayStyle.Text;
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(13, "Upload latest local files to TorbeTra Central");
            }
        }

        public override Image Image
        {
            get
            {
                // A new Url is built from the push image resource address each time the property
                // is read.
                return ExternalImageManager.GetTransparentImage(new Url(CloudPaneResourceUrls.PushImage), false);
            }
        }
    }
}

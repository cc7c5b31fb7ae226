/*
 * Supplies the title, tooltip and text-only display style for the build-targets menu entry; unlike
 * the single-target command, it carries no target id or name.
 */
using System.Resources;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.AppKit.ApplicationResources.Shared;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    public class MenuCloudBuildProjectCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(16, "Build Targets");
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(17, "Select target to build");
            }
        }

        public override ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                // No Image is overridden here, so Text style keeps the entry from needing one.
                return ToolStripItemDisplayStyle.Text;
            }
        }
    }
}

/*
 * Supplies the texts for a build command that has no target of its own, and shows it as text only.
 */
using System.Resources;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    public class CloudBuildSelectedProjectCommand : Command
    {
        public override string MenuTitle
        {
            get
            {
                return S.Get(4, "Build target");
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(5, "Build the selected target");
            }
        }

        /// <summary>
        /// Text style means no image is needed, and this class does not override Image.
        /// </summary>
        public override ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                return ToolStripItemDisplayStyle.Text;
            }
        }
    }
}

/*
 * Describes a command for building one target; the id and name passed to the constructor are kept,
 * the name only shapes the menu title, and the id is exposed read-only through TargetId.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    public class CloudBuildProjectCommand : Command
    {
        private int mTargetId;
        private string mTargetName;

        public override string MenuTitle
        {
            get
            {
                // A null or empty name falls back to the generic title, so an empty name is never
                // formatted into the template.
                if (String.IsNullOrEmpty(mTargetName))
                {
                    return S.Get(1, "Build target");
                }

                return String.Format(S.Get(2, "Build {0}"), mTargetName);
            }
        }

        public override string ToolTipText
        {
            get
            {
                return S.Get(3, "Build the selected output");
            }
        }

        public int TargetId
        {
            get
            {
                return mTargetId;
            }
        }

        public CloudBuildProjectCommand(int targetId, string targetName)
        {
            mTargetId = targetId;
            mTargetName = targetName;
        }
    }
}

/*
 * Declares the push command; it overrides only its localized menu title and tooltip.
 */
#region

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class CloudPushProjectCommand : Command
	{
		public override string MenuTitle => S.Get(12, "Push");

		public override string ToolTipText => S.Get(13, "Upload latest local files to Flare Online");
	}
}

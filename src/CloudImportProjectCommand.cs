/*
 * Declares the import command; it overrides only its localized menu title and tooltip.
 */
#region

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class CloudImportProjectCommand : Command
	{
		public override string MenuTitle => S.Get(14, "Import");

		public override string ToolTipText => S.Get(15, "Import a project from Flare Online");
	}
}

#region

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	/// <summary>
	/// Command to remove the Flare Online bindings from a project
	/// </summary>
	public class CloudUnbindProjectCommand : Command
	{
		/// <summary>
		/// Ids 18 and 19 index the localized string table for this command.
		/// </summary>
		public override string MenuTitle => S.Get(18, "Unbind");

		public override string ToolTipText => S.Get(19, "Remove Flare Online bindings from project");
	}
}

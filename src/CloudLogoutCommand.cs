#region

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	/// <summary>
	/// Command to log out of your Flare Online session
	/// </summary>
	public class CloudLogoutCommand : Command
	{
		#region ICommand Implementation

		/// <summary>
		/// Ids 125 and 126 index the localized string table.
		/// </summary>
		public override string MenuTitle => S.Get(125, "Log Out");
		public override string ToolTipText => S.Get(126, "Log out of Flare Online");

		#endregion
	}
}

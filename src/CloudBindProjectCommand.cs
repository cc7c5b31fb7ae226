#region

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	/// <summary>
	/// Command to upload a project to Flare Online
	/// </summary>
	public class CloudBindProjectCommand : Command
	{
		#region — Lifecycle —

		/// <summary>
		/// Inits a new object.
		/// </summary>
		public CloudBindProjectCommand()
		{
		}

		/// <summary>
		/// Ids 45 and 46 are the menu title and tooltip keys.
		/// </summary>
		public override string MenuTitle => S.Get(45, "Bind");

		public override string ToolTipText => S.Get(46, "Upload this project to Flare Online");

		#endregion
	}
}

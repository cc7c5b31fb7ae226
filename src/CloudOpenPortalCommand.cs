#region

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	/// <summary>
	/// Command to open the Flare Online portal
	/// </summary>
	public class CloudOpenPortalCommand : Command
	{
		#region — Lifecycle —

		/// <summary>
		/// Inits a new object.
		/// </summary>
		public CloudOpenPortalCommand()
		{
		}

		/// <summary>
		/// The numeric ids key the localized string table; the literal is the fallback text.
		/// </summary>
		public override string MenuTitle => S.Get(6, "Open Portal");
		public override string ToolTipText => S.Get(7, "Open the Flare Online portal");

		#endregion
	}
}

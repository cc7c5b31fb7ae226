#region

using System.Windows.Controls;

#endregion

namespace TELTATRO.CloudWpfKit
{
	/// <summary>
	/// Adds a plain text title to a tab item, separate from its header content.
	/// </summary>
	public class TabItemWithTitle : TabItem
	{
		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		/// <value>
		/// The title.
		/// </value>
		public string Title { get; set; }
	}
}

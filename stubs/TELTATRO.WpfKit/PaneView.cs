// Stand-in for the host's WPF kit (TELTATRO.WpfKit): the base of a docked pane.
using System.Windows.Controls;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.WpfKit
{
	public class PaneView : UserControl, IPaneView
	{
		public string HelpSystemCSHID { get; set; }

		public IUserAssistant UA => Application.Shared.PrimaryEditor?.UA;

		public Editor RootEditor => Application.Shared.PrimaryEditor;

		public bool Visible => IsVisible;

		public virtual IResponder GetFirstResponder()
		{
			return this;
		}

		public virtual IResponder GetNextResponder()
		{
			return RootEditor;
		}

		public virtual bool OnCommand(CommandContext cc)
		{
			return false;
		}

		public virtual bool PerformClose()
		{
			return true;
		}

		public virtual void SelectPrimary()
		{
		}

		public void UpdateUI()
		{
		}
	}
}

// Stand-in for the host's WPF kit (TELTATRO.WpfKit): the base window of its dialogs.
using System.Windows;

namespace TELTATRO.WpfKit
{
	public class WpfDialog : Window
	{
		public WpfDialog()
		{
			Loaded += (s, e) => InitializeStrings();
		}

		public string HelpSystemCSHID { get; set; }

		protected virtual void InitializeStrings()
		{
		}

		protected void HideMinimizeAndMaximizeButtons()
		{
			ResizeMode = ResizeMode.NoResize;
		}
	}
}

// Stand-in for the host's WPF kit (TELTATRO.WpfKit): its services, extensions, progress dialog and
// toolbar view models.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Interfaces;

namespace TELTATRO.WpfKit
{
	public static class WpfKitExtensions
	{
		public static T FindParent<T>(this DependencyObject element) where T : DependencyObject
		{
			for (var e = element; e != null; e = VisualTreeHelper.GetParent(e) ?? LogicalTreeHelper.GetParent(e))
				if (e is T found)
					return found;
			return null;
		}
	}
}

namespace TELTATRO.WpfKit.Extensions
{
	public static class WindowExtensions
	{
		public static void SetOwner(this Window window)
		{
			if (Application.Current?.MainWindow != window)
				window.Owner = Application.Current?.MainWindow;
		}

		public static void InvokeWithAccess(this Dispatcher dispatcher, Action action)
		{
			if (dispatcher.CheckAccess())
				action();
			else
				dispatcher.Invoke(action);
		}
	}
}

namespace TELTATRO.WpfKit.Interface
{
	public interface IMessageBoxService
	{
		MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image);
	}

	public class MessageBoxService : IMessageBoxService
	{
		public MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image) => MessageBox.Show(message, title, buttons, image);
	}

	public class ProcessService : IProcessService
	{
		public void StartProcess(string fileName) => Process.Start(fileName);
	}
}

namespace TELTATRO.WpfKit.ViewModels
{
	public class ThreadProgressViewModel : PropertyChangedBase
	{
		public string TitleText { get; set; }
		public Func<Task> TaskToRun { get; set; }
	}
}

namespace TELTATRO.WpfKit.Dialogs
{
	/// <summary>Runs its view model's task once shown, then closes.</summary>
	public class ThreadProgressDialog : WpfDialog
	{
		public ThreadProgressDialog()
		{
			var viewModel = new ViewModels.ThreadProgressViewModel();
			DataContext = viewModel;
			SizeToContent = SizeToContent.WidthAndHeight;
			Loaded += async (s, e) =>
			{
				Title = viewModel.TitleText;
				if (viewModel.TaskToRun != null)
					await viewModel.TaskToRun();
				Close();
			};
		}
	}
}

namespace TELTATRO.WpfKit.PaneViews.WebBrowser.ViewModels
{
	public abstract class ToolBarButtonViewModel : PropertyChangedBase
	{
		protected ToolBarButtonViewModel(ICommand command) { Command = command; }

		public ICommand Command { get; }
		public abstract string ImageSource { get; protected set; }
		public abstract string MenuTitle { get; }
		public abstract string IconPath { get; }
		public string ToolTipText { get; set; }
	}
}

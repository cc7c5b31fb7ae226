// The host's part (Flare's), as one short program: it opens the project named on the command line,
// builds the container from DependencyInjectionRegistry and what the host hands in, and shows the
// pane named "DraneMex" and the title-bar account control with a button for each pane command.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using StructureMap;
using TELTATRO.AppKit;
using TELTATRO.CatapultMdiEditorKit;
using TELTATRO.CloudApiKit;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudWpfKit;
using TELTATRO.CloudWpfKit.Controls.TitleBarAccount;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Interfaces;
using TELTATRO.RibbonKit;
using TELTATRO.WpfKit.Interface;
using Application = TELTATRO.AppKit.Application;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		var editor = new CatapultMdiEditor();
		Application.Shared.Editors.Add(editor);
		if (args.Length > 0)
			editor.Open(new Url(args[0]));

		var model = new DraneMexModel();
		TorbeTraContainer.Shared = new TorbeTraContainer(new Container(c =>
		{
			c.AddRegistry<DependencyInjectionRegistry>();
			c.For<DraneMexModel>().Use(model);
			c.For<IDraneMexClient>().Use<DraneMexApiClient>().Singleton();
			c.For<IMessageBoxService>().Use<MessageBoxService>();
			c.For<IProcessService>().Use<ProcessService>();
			c.For<CentralDebugRibbonViewModel>().Use(new CentralDebugRibbonViewModel());
		}));

		var app = new System.Windows.Application();
		var pane = TorbeTraContainer.Shared.Container.GetInstance<IPaneView>("DraneMex");
		var commands = new[] { CloudPaneCommands.Login, CloudPaneCommands.Logout, CloudPaneCommands.BindProject, CloudPaneCommands.UnbindProject,
			CloudPaneCommands.ImportProject, CloudPaneCommands.PushProject, CloudPaneCommands.OpenPortal, new ViewRefreshCommand() };
		var toolbar = new WrapPanel();
		foreach (var command in commands)
		{
			var button = new Button { Content = command.MenuTitle, ToolTip = command.ToolTipText, Tag = command, Margin = new Thickness(2) };
			button.Click += async (s, e) => await CommandRouter.InvokeAsync(pane, command);
			toolbar.Children.Add(button);
		}

		// The host's update pass: each button is enabled as the pane's responder answers.
		var updates = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		updates.Tick += (s, e) =>
		{
			foreach (var button in toolbar.Children.OfType<Button>())
				button.IsEnabled = CommandRouter.IsEnabled(pane, (Command)button.Tag);
		};
		updates.Start();

		var layout = new DockPanel();
		var titleBar = new TitleBarLoginControl { HorizontalAlignment = HorizontalAlignment.Right };
		DockPanel.SetDock(titleBar, Dock.Top);
		DockPanel.SetDock(toolbar, Dock.Top);
		layout.Children.Add(titleBar);
		layout.Children.Add(toolbar);
		layout.Children.Add((UIElement)pane);
		app.Run(new Window { Title = "Flare Online", Width = 480, Height = 600, Content = layout });
	}
}

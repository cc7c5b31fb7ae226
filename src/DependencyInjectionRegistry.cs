/*
 * Configures the StructureMap container for this assembly: it lists the dialogs and view models to
 * build, maps IDialogService to DialogService, and makes both IDraneMexProvider and the cloud pane
 * view singletons.
 */
#region

using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudWpfKit.CloudPane;
using TELTATRO.CloudWpfKit.Controls.TitleBarAccount;
using TELTATRO.CloudWpfKit.Dialogs;
using TELTATRO.CloudWpfKit.ViewModels;
using TELTATRO.AppKit;

using StructureMap;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class DependencyInjectionRegistry : Registry
	{
		public DependencyInjectionRegistry()
		{
			For<Dialogs.BindProjectWindow>();
			For<BindProjectWindowViewModel>();
			For<Dialogs.ImportProjectWindow>();
			For<CloudPaneViewModel>();
			For<CloudPaneProjectViewModel>();
			For<IDialogService>().Use<DialogService>();
			For<CentralLoginDialog>();
			For<CentralLoginDialogViewModel>();
			For<TitleBarLoginControlViewModel>();
			// One DraneMexController serves every request for IDraneMexProvider, so all consumers
			// share its state.
			For<IDraneMexProvider>().Use<DraneMexController>().Singleton();
			// The cloud pane is a single shared instance, retrievable by the name "DraneMex".
			For<IPaneView>().Use<CloudPane.CloudPaneView>().Named("DraneMex").Singleton();
		}
	}
}

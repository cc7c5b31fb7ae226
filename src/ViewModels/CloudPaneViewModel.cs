/*
 * Drives the cloud pane: it chooses what the pane shows, keeps login-dependent state in step with
 * a shared model, and routes cloud commands such as login, logout, bind, push, unbind, import and
 * opening the portal. The constructor subscribes to property changes of the shared model and of
 * the debug ribbon view model. Those handlers switch the main content, refresh the browser address
 * and start a project-info lookup through the controller. Synchronous commands go through
 * OnCommand, whose handlers set enablement when the context is in update and act otherwise.
 * Logout, bind and push get enablement from OnUpdateCommand and run their work in OnCommandAsync,
 * and Dispose removes both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Domain;
using TELTATRO.CloudApiKit.Enums;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudKit;
using TELTATRO.CloudWpfKit.Dialogs;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Interfaces;
using TELTATRO.RibbonKit;
using TELTATRO.WpfKit.Interface;
using Application = TELTATRO.AppKit.Application;
using GlobalVariables = TELTATRO.CoreKit.GlobalVariables;

namespace TELTATRO.CloudWpfKit.ViewModels
{
	public partial class CloudPaneViewModel : ViewModelBase, IDisposable, IResponderAsync
	{
		#region Constants/Fields

		/// <summary>
		/// A compile-time constant handed to the DelegateCommand constructor for HomeCommand, the
		/// only command built here.
		/// </summary>
		private const bool disableCommandAutoRequery = true;

		/// <summary>
		/// Each message is read through S.Get once, when the instance is built, so it keeps the
		/// text in force at construction.
		/// </summary>
		private readonly string progress = S.Get(134, "Progress...");
		/// <summary>
		/// Shown after a successful bind when the project's provider is not Git; see the bind flow.
		/// </summary>
		private readonly string bindSuccessfulDualBound = S.Get(29, "Bind successful.\nThe project is bound to another source control provider. You can only push files to Flare Online.");
		private readonly string bindSuccessful = S.Get(27, "Bind Successful");
		private readonly string bindFailedCancelled = S.Get(115, "Unable to bind project. Binding has been cancelled.");
		private readonly string bindFailed = S.Get(116, "Unable to bind project.");
		private readonly string notBound = S.Get(30, "Project not bound");
		private readonly string removeBinding = S.Get(80, "Remove Flare Online project binding? This will not impact other source control bindings/remotes.");
		private readonly string notAuthor = S.Get(114, "You do not have the Author role required to push changes to this project on Flare Online.");
		/// <summary>
		/// Public, unlike the other messages, so code outside this class can read it.
		/// </summary>
		public string NotLoggedInMessage { get; } = S.Get(136, "You are not logged into your Flare Online account.");

		/// <summary>
		/// Used for login, logout and the licence refresh; several enablement checks also require
		/// it to be non-null.
		/// </summary>
		private readonly IDraneMexClient draneMexClient;
		/// <summary>
		/// Typed as the provider interface, but bind, unbind, import and project lookups cast it
		/// with as to DraneMexController; where the lookups use ?., a failed cast simply skips the
		/// call.
		/// </summary>
		private readonly IDraneMexProvider controller;
		private readonly IDialogService dialogService;
		private readonly IProcessService processService;
		private readonly IMessageBoxService messageBoxService;

		/// <summary>
		/// The two views that MainContent switches between; OnHome picks one.
		/// </summary>
		private readonly CloudPaneProjectViewModel cloudPaneProjectViewModel;
		private readonly CloudPaneWebBrowserViewModel cloudPaneWebBrowserViewModel;
		private readonly CentralDebugRibbonViewModel centralDebugRibbonViewModel;
		private readonly string inactiveLicenseMessage = S.Get(135, "You have been deactivated from the Flare Online license. Contact the administrator.");

		/// <summary>
		/// Maps a push permission status to the message shown. A status missing from the map, such
		/// as Success, shows nothing and the push simply stops.
		/// </summary>
		private readonly Dictionary<CloudPermissionStatus, string> pushErrors = new Dictionary<CloudPermissionStatus, string>()
		{
			{ CloudPermissionStatus.NoLicensePermission, S.Get(103, "You do not have permission to push (upload) files to this Flare Online license.") },
			{ CloudPermissionStatus.NoProjectPermission, S.Get(104, "You do not have permission to push (upload) files to this Flare Online project.") },
			{ CloudPermissionStatus.ProjectArchived, S.Get(105, "Unable to push. The project on Flare Online has been archived.") },
			{ CloudPermissionStatus.ProjectDeleted, S.Get(106, "Unable to push. The project on Flare Online has been deleted.") },
			{ CloudPermissionStatus.ProjectLocked, S.Get(107, "Unable to push. The project on Flare Online has been locked.") },
			{ CloudPermissionStatus.NoPushPermission, S.Get(108, "You do not have permission to push (upload) files to this Flare Online project.") },
			{ CloudPermissionStatus.LicenseExpired, S.Get(41, "Your Flare Online license has expired. Please contact Sales at +1-555-010-0100 Option 1 or email: sales@vendor.example") }
		};

		private ViewModelBase mainContent;

		#endregion //Constants/Fields

		/// <summary>
		/// Shared state watched through PropertyChanged; its User, License, Project,
		/// ProjectDashboard and SelectedServerSubdomain feed most enablement checks here.
		/// </summary>
		public DraneMexModel DraneMexModel { get; }

		/// <summary>
		/// Fields are set before HomeCommand and the subscriptions, and OnHome runs last because it
		/// reads centralDebugRibbonViewModel and DraneMexModel.
		/// </summary>
		public CloudPaneViewModel(DraneMexModel draneMexModel, IDraneMexClient draneMexClient, CloudPaneProjectViewModel cloudPaneProjectViewModel,
			CloudPaneWebBrowserViewModel cloudPaneWebBrowserViewModel, CentralDebugRibbonViewModel centralDebugRibbonViewModel,
			IDraneMexProvider controller, IDialogService dialogService, IProcessService processService, IMessageBoxService messageBoxService)
		{
			this.DraneMexModel = draneMexModel;
			this.draneMexClient = draneMexClient;
			this.cloudPaneProjectViewModel = cloudPaneProjectViewModel;
			this.cloudPaneWebBrowserViewModel = cloudPaneWebBrowserViewModel;
			this.centralDebugRibbonViewModel = centralDebugRibbonViewModel;
			this.controller = controller;
			this.dialogService = dialogService;
			this.processService = processService;
			this.messageBoxService = messageBoxService;

			this.HomeCommand = new DelegateCommand(OnHome, () => true, disableCommandAutoRequery);

			draneMexModel.PropertyChanged += PropertyChangedHandler;
			centralDebugRibbonViewModel.PropertyChanged += CentralDebugPropertyChanged;

			OnHome();
		}

		public string CentralLogoPath => CloudPaneResourceUrls.CentralLogoImage;

		/// <summary>
		/// Content shown in the pane; SetProperty raises the change notification so the view swaps
		/// between the project and browser view models.
		/// </summary>
		public ViewModelBase MainContent
		{
			get => mainContent;
			set => SetProperty(ref mainContent, value, nameof(MainContent));
		}

		public DelegateCommand HomeCommand { get; }

		/// <summary>
		/// Derived from the model, so it raises no change event of its own; PropertyChangedHandler
		/// raises it when User, Project or ProjectDashboard changes.
		/// </summary>
		public bool IsLoggedIn => this.DraneMexModel?.User != null;

		private bool isRefreshingData;
		public bool IsRefreshingData
		{
			get => this.isRefreshingData;
			set
			{
				SetProperty(ref isRefreshingData, value, nameof(IsRefreshingData));
			}
		}
		/// <summary>
		/// Resets the pane to its start view: in browser mode the browser address is set to the
		/// portal root before the browser view becomes the content, otherwise the project view is
		/// shown.
		/// </summary>
		private void OnHome()
		{
			if (this.centralDebugRibbonViewModel.IsWebBrowserMode)
			{
				this.cloudPaneWebBrowserViewModel.Address = this.DraneMexModel.SelectedServerSubdomain.Portal;
				this.MainContent = cloudPaneWebBrowserViewModel;
			}
			else
			{
				this.MainContent = cloudPaneProjectViewModel;
			}
		}
		/// <summary>
		/// Reacts only to the three model properties that affect login state or the open project;
		/// any other property name falls through the switch untouched.
		/// </summary>
		private void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(DraneMexModel.User):
				case nameof(DraneMexModel.ProjectDashboard):
				case nameof(DraneMexModel.Project):
					OnPropertyChanged(nameof(IsLoggedIn));
					UpdateBrowserAddress();
					// A login, or a project opened while logged in, looks the open project up. The
					// lookup's own change of the dashboard starts none.
					if (e.PropertyName != nameof(DraneMexModel.ProjectDashboard) && this.IsLoggedIn)
						_ = (this.controller as DraneMexController)?.SetProjectInfoAsync(this.DraneMexModel.Project as ISourceControlProject);
					break;
			}
		}

		/// <summary>
		/// A change of the ribbon's browser-mode flag switches the pane's view by running OnHome
		/// again; other property names are ignored.
		/// </summary>
		private void CentralDebugPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsWebBrowserMode")
			{
				this.OnHome();
				return;
			}
		}

		#region Command Routing

		/// <summary>
		/// No next responder is given and the pane names itself as first responder, so the chain
		/// ends here.
		/// </summary>
		public IResponder GetNextResponder()
		{
			return null;
		}

		public IResponder GetFirstResponder()
		{
			return this;
		}

		public void UpdateUI()
		{
		}

		/// <summary>
		/// Handles both enablement queries and execution, since each handler checks cc.InUpdate
		/// itself; any other command type gets false.
		/// </summary>
		public bool OnCommand(CommandContext cc)
		{
			switch (cc.Command)
			{
				case CloudLoginCommand _: return this.OnCloudLoginCommand(cc);
				case ViewRefreshCommand _: return this.OnViewRefreshCommand(cc);
				case CloudUnbindProjectCommand _: return this.OnCloudUnbindProjectCommand(cc);
				case CloudImportProjectCommand _: return this.OnCloudImportProjectCommand(cc);
				case CloudOpenPortalCommand _: return this.OnCloudOpenPortalCommand(cc);
			}
			return false;
		}

		/// <summary>
		/// Enablement only, for the three commands whose work is asynchronous and lives in
		/// OnCommandAsync.
		/// </summary>
		public bool OnUpdateCommand(CommandContext cc)
		{
			switch (cc.Command)
			{
				case CloudLogoutCommand _: return this.OnUpdateCloudLogoutCommand(cc);
				case CloudBindProjectCommand _: return this.OnUpdateCloudBindProjectCommand(cc);
				case CloudPushProjectCommand _: return this.OnUpdateCloudPushProjectCommand(cc);
			}
			return false;
		}

		/// <summary>
		/// Each listed handler returns true, so false here means the command is not one of these
		/// three.
		/// </summary>
		public async Task<bool> OnCommandAsync(CommandContext cc)
		{
			switch (cc.Command)
			{
				case CloudLogoutCommand _: return await this.OnCloudLogoutCommandAsync(cc);
				case CloudBindProjectCommand _: return await this.OnCloudBindProjectCommandAsync(cc);
				case CloudPushProjectCommand _: return await this.OnCloudPushProjectCommandAsync(cc);
			}
			return false;
		}

		/// <summary>
		/// Removes the two handlers added in the constructor, so the model and ribbon view model
		/// stop holding references to this instance.
		/// </summary>
		public void Dispose()
		{
			if (this.draneMexClient != null)
			{
				this.DraneMexModel.PropertyChanged -= PropertyChangedHandler;
			}

			if (this.centralDebugRibbonViewModel != null)
			{
				this.centralDebugRibbonViewModel.PropertyChanged -= CentralDebugPropertyChanged;
			}
		}

		/// <summary>
		/// Always enabled; the login itself is skipped when no internet connection is found, and
		/// VerifyInternetConnection reports that case.
		/// </summary>
		private bool OnCloudLoginCommand(CommandContext cc)
		{
			if (cc.InUpdate)
			{
				cc.Enabled = true;
				return true;
			}
			if (this.VerifyInternetConnection())
			{
				this.draneMexClient.Login();
			}
			return true;
		}

		/// <summary>
		/// Enabled only with a logged-in user, an open editor, a loaded dashboard, a client and a
		/// model project.
		/// </summary>
		private bool OnCloudUnbindProjectCommand(CommandContext cc)
		{
			var editor = Application.Shared.PrimaryMdiEditor;
			if (cc.InUpdate)
			{
				cc.Enabled = this.DraneMexModel?.User != null &&
							 editor != null &&
							 this.DraneMexModel.ProjectDashboard != null &&
							 this.draneMexClient != null &&
							 this.DraneMexModel.Project != null;
				return true;
			}
			if (!this.VerifyInternetConnection())
			{ return true; }

			// Read before the branch so the same project is passed to SetProjectInfoAsync after
			// either path.
			var currentProject = editor.GetCurrentProject() as ISourceControlProject;

			// CloudProvider.Remotes is read only when the cloud provider is the active one. Only in
			// that case, when more than one remote exists, is the cloud remote removed here.
			// Otherwise the whole binding is handed to the general unbind command.
			var removeCloudActive = editor.SourceControlProvider == editor.CloudProvider && editor.CloudProvider.Remotes.Count > 1;
			if (removeCloudActive)
			{
				// Any answer other than OK leaves the binding untouched.
				if (this.messageBoxService.Show(this.removeBinding, GlobalVariables.ProgramTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
				{ return true; }

				// RemoveRemote runs only when the cloud remote is actually present.
				if (editor.CloudProvider.Remotes.ContainsKey(DraneMexConstants.TorbeTraCentralRemoteName))
					editor.CloudProvider.RemoveRemote(DraneMexConstants.TorbeTraCentralRemoteName);

				// Clearing the id and saving writes the unbound state to the project before the
				// controller's cached project is cleared.
				currentProject.ContentCentralId = null;
				currentProject.Save();
				this.controller.ClearProject();
			}
			else
				CommandRouter.TryInvoke(Application.Shared.PrimaryEditor, this, new ProjectUnbindFromSourceControlCommand(), editor.CloudProvider);
			// ClearProject also cleared the licence: the pane takes the first active one again, so
			// binding again is not refused.
			_ = (this.controller as DraneMexController)?.SetProjectInfoAsync(currentProject);
			return true;
		}

		/// <summary>
		/// Enabled with a user, a licence and a client; running it also needs the Author role on
		/// the selected licence, or a warning is shown and no dialog opens.
		/// </summary>
		private bool OnCloudImportProjectCommand(CommandContext cc)
		{
			if (cc.InUpdate)
			{
				cc.Enabled = this.DraneMexModel?.User != null && this.DraneMexModel?.License != null && this.draneMexClient != null;
				return true;
			}
			if (!this.VerifyInternetConnection())
			{ return true; }

			if (!this.DraneMexModel.User.HasLicenseRole(DraneMexModel.License.Id, CentralRoleType.Author))
			{
				var message = S.Get(113, "You do not have the Author role required to import a project from this Flare Online license.");
				this.messageBoxService.Show(message, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
				return true;
			}

			// The dialog gets the controller cast to DraneMexController, which is null if the cast
			// fails.
			var sev = this.controller as DraneMexController;
			var dialog = this.dialogService.GetDialog<Dialogs.ImportProjectWindow>();
			dialog.CloudController = sev;
			// Owned by the main WPF window, so it stays in front of that window.
			dialog.Owner = System.Windows.Application.Current.MainWindow;
			this.dialogService.ShowWpfDialog(dialog);
			return true;
		}

		private bool OnCloudOpenPortalCommand(CommandContext cc)
		{
			if (cc.InUpdate)
			{
				cc.Enabled = this.DraneMexModel?.User != null;
				return true;
			}
			if (!this.VerifyInternetConnection())
			{ return true; }

			// Opens the selected server's portal address through the process service.
			processService.StartProcess(this.DraneMexModel.SelectedServerSubdomain.Portal);
			return true;
		}

		/// <summary>
		/// Called before each network action here; on failure it reports a message through the
		/// editor and returns false, and callers then still return true so the command counts as
		/// handled.
		/// </summary>
		private bool VerifyInternetConnection()
		{
			if (!GlobalVariables.OperatingSystem.IsConnectedToInternet())
			{
				Application.Shared.PrimaryEditor.UA.ReportException(S.Get(137, "No internet connection detected. You must have an active internet connection to connect to Flare Online."));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only in browser mode, points the browser at the licence dashboard, or at the project
		/// dashboard when the current project has a cloud id and a dashboard is loaded. Example:
		/// portal P, licence 7 and dashboard 42 give P/#/7/project/42/dashboard; without the
		/// project part the result is P/#/7/dashboard.
		/// </summary>
		private void UpdateBrowserAddress()
		{
			if (!centralDebugRibbonViewModel.IsWebBrowserMode) { return; }

			var url = string.Format("{0}/#/{1}", DraneMexModel.SelectedServerSubdomain.Portal, DraneMexModel.License.Id);
			var currentProject = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
			var dashboardUrl = currentProject?.ContentCentralId != null && DraneMexModel.ProjectDashboard != null
				? string.Format("{0}/project/{1}/dashboard", url, DraneMexModel.ProjectDashboard.Id) : url + "/dashboard";
			cloudPaneWebBrowserViewModel.Address = dashboardUrl;
		}

		private bool OnUpdateCloudLogoutCommand(CommandContext cc)
		{
			// Logout is enabled exactly when a user is present.
			cc.Enabled = this.IsLoggedIn;
			return true;
		}
		private async Task<bool> OnCloudLogoutCommandAsync(CommandContext c)
		{
			await this.draneMexClient.LogoutAsync();
			return true;
		}


		private bool OnUpdateCloudBindProjectCommand(CommandContext cc)
		{
			// Enabled only for an open project with no cloud id yet, with a user, a client, a
			// model project and no loaded dashboard; the null-conditional chain keeps a missing
			// application or editor from throwing.
			var currentProject = Application.Shared?.PrimaryMdiEditor?.GetCurrentProject() as ISourceControlProject;
			cc.Enabled = this.DraneMexModel?.User != null && currentProject != null && 
				!currentProject.ContentCentralId.HasValue && this.draneMexClient != null && this.DraneMexModel.ProjectDashboard == null && this.DraneMexModel.Project != null;
			return true;
		}

		/// <summary>
		/// Checks the connection, refreshes the licence and requires it to be Active, requires the
		/// Author role, and with local Git asks the provider to verify master against the cloud
		/// remote. The controller then builds a bind model shown in a dialog, and a confirmed
		/// dialog leads to BindProject, whose status decides the message.
		/// </summary>
		private async Task<bool> OnCloudBindProjectCommandAsync(CommandContext c)
		{
			if (!this.VerifyInternetConnection())
			{ return true; }

			var currentProject = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
			var editor = Application.Shared.PrimaryMdiEditor;
			// Provider and hasLocalGit are captured before binding, and the later branches use
			// these values rather than reading the project again.
			var provider = currentProject.SourceControlProvider;
			var hasLocalGit = currentProject.HasLocalGitProvider;
			var bound = true;

			var mc = this.controller as DraneMexController;

			// Refreshed first so the activation check below reads the status just fetched.
			await this.draneMexClient.RefreshLicenseStatus();
			if (this.DraneMexModel?.License?.LicenseActivationStatus != LicenseActivationType.Active)
			{
				this.messageBoxService.Show(this.inactiveLicenseMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
				return true;
			}

			if (!this.DraneMexModel.User.HasLicenseRole(this.DraneMexModel.License.Id, CentralRoleType.Author))
			{
				var message = S.Get(111, "You do not have the Author role required to bind (upload) projects to this Flare Online license.");
				this.messageBoxService.Show(message, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
				return true;
			}

			if (hasLocalGit)
			{ bound = currentProject.SourceControlProvider.VerifyMasterWithUI(DraneMexConstants.TorbeTraCentralRemoteName, true); }

			if (bound)
			{
				// A null model ends the flow with the not-bound message.
				var model = await mc.GetBindProjectModelAsync(currentProject);
				if (model != null)
				{
					var dialog = this.dialogService.GetDialog<Dialogs.BindProjectWindow>();
					dialog.BindProjectWindowViewModel.BindModel = model;

					// Any result other than true, a cancelled dialog included, shows the not-bound
					// message.
					var result = this.dialogService.ShowWpfDialog(dialog).Success;
					if (result == true)
					{
						// Assert: user wants to bind and sync project
						var status = mc.BindProject(Application.Shared.PrimaryMdiEditor, currentProject, model);
						if (status.WasBound == true)
						{

							// A non-Git provider gets the dual-bound message; a Git provider or
							// none gets the plain success message, after BindRepoToProjectAsync
							// when the project had no local Git.
							if (provider != null && !provider.IsGit)
							{
								this.messageBoxService.Show(bindSuccessfulDualBound, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
							}
							else
							{
								if (!hasLocalGit)
								{
									await mc.BindRepoToProjectAsync(editor, currentProject);
								}
								this.messageBoxService.Show(bindSuccessful, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
							}

							// Loads the project info for the newly bound project so the pane's
							// state follows the bind.
							await mc.SetProjectInfoAsync(currentProject);

						}
						// Assert: User binded with a failure
						else if ((status.Errors != null) || (status.Error != null))
						{

							if (status.Error != null)
							{
								// A ThreadAbortException is reported as a cancelled bind; any
								// other error appends its message to the failure text.
								var message = status.Error is ThreadAbortException
									? bindFailedCancelled
									: $"{bindFailed}\n\n{status.Error.Message}";
								this.messageBoxService.Show(message, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
							}
							else
							{
								// Two blank lines first, then one line per error; a null message
								// adds an empty line.
								var sb = new System.Text.StringBuilder();
								sb.AppendLine();
								sb.AppendLine();

								if (status.Errors != null)
								{
									foreach (var error in status.Errors)
									{
										sb.AppendLine(error.Message ?? "");
									}
								}
								this.messageBoxService.Show(string.Format("{0}\n{1}", this.bindFailed, sb), GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
							}


							// After a failed bind, the project's .git folder is removed when the
							// project had no Git binding before; the deletion runs on a worker
							// thread behind a progress dialog.
							var gitFolder = currentProject.SourceUrl.ToBaseUrl().AddFolder(".git");
							if (!currentProject.SourceControlBound || (currentProject.SourceControlBound
								&& currentProject.SourceControlProviderType != "Git"))
							{
								// Assert: No Git source control was bound before, so this .git folder was created by us.
								dialogService.ShowProgressDialog(() => Task.Run(() =>
								{
									if (FileSystem.Shared.DoesDirectoryExist(gitFolder))
									{
										// The test retry++ <= 10 passes for retry 0 through 10, so
										// deletion is tried at most 11 times, with a one-second
										// pause after each failed try.
										var retry = 0;
										while (retry++ <= 10 && !FileSystem.Shared.TryDeleteFolder(gitFolder))
										{
											Thread.Sleep(1000);
										}
									}
									return;
								}), this.progress);
							}
						}
					}
					else
					{
						this.messageBoxService.Show(this.notBound, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
					}
				}
				else
				{
					this.messageBoxService.Show(this.notBound, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			return true;
		}


		private bool OnUpdateCloudPushProjectCommand(CommandContext cc)
		{
			// Push is enabled only for a project that already has a cloud id, with a user, a
			// client and a loaded dashboard.
			var currentProject = Application.Shared?.PrimaryMdiEditor?.GetCurrentProject() as ISourceControlProject;
			cc.Enabled = this.DraneMexModel?.User != null && currentProject != null && currentProject.ContentCentralId != null && this.draneMexClient != null && this.DraneMexModel?.ProjectDashboard != null;
			return true;
		}

		/// <summary>
		/// Needs a connection and the Author role, finds or builds a cloud provider when the editor
		/// has none, saves credentials, then pushes either through the general push command or by
		/// invoking CloudSync.
		/// </summary>
		private async Task<bool> OnCloudPushProjectCommandAsync(CommandContext cc)
		{
			if (!this.VerifyInternetConnection())
			{ return true; }

			if (!this.IsAuthorUser())
			{
				this.messageBoxService.Show(this.notAuthor, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				return true;
			}

			var cloudProv = Application.Shared.PrimaryMdiEditor.CloudProvider;
			var currentProject = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
			var editor = Application.Shared.PrimaryMdiEditor;

			// With no cloud provider, pull permission decides the route; when it is refused, push
			// permission is asked only to choose the message to show.
			if (cloudProv == null)
			{
				var editr = Application.Shared.PrimaryEditor;
				var perms = controller.CanPullFromRemote(editr, currentProject.ContentCentralId);
				if (perms == CloudPermissionStatus.Success)
				{
					var provider = Application.Shared.PrimaryMdiEditor.SourceControlProvider;
					if (provider.IsGit)
					{
						// For Git, the cloud remote is added if the project is bound but lacks it;
						// the provider then serves as cloud provider only if that remote exists.
						await controller.InitRemoteIfBoundAndMissingAsync(currentProject.ContentCentralId);

						cloudProv = provider.HasTorbeTraCentralRemote ? (IDistributedProvider)provider : null;
					}
					else
					{
						// Assert: Has another source control other than git - this push will only push to Cloud not other source controls.
						cloudProv = await controller.InitDatabaseAndAssignWorkdirAsync(null, currentProject.ContentCentralId.Value, currentProject.SourceUrl.ToBaseUrl());
					}
				}
				else
				{
					var permStatus = controller.CanPushToRemote(editr, currentProject.ContentCentralId);
					if (this.pushErrors.ContainsKey(permStatus))
					{
						this.messageBoxService.Show(this.pushErrors[permStatus], GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
					}
					return true;
				}
			}
			// Credentials are saved for the cloud provider's working folder, or for the editor's
			// provider when no cloud provider was found.
			var primaryProvider = cloudProv != null ? cloudProv as ISourceControlProvider : Application.Shared.PrimaryMdiEditor.SourceControlProvider;
			controller.SaveAuthentication(primaryProvider?.WorkingFolder);

			// A distributed provider pushes through the general push command aimed at the cloud
			// remote; otherwise dirty editors are saved first, and the push runs only if saving
			// succeeded.
			if (editor.SourceControlProvider is IDistributedProvider)
			{
				var refreshCmd = new FileSourceControlPushCommand()
				{
					DesiredRemote = TELTATRO.CloudApiKit.Helpers.DraneMexConstants.TorbeTraCentralRemoteName
				};
				refreshCmd.Execute(this);
			}
			else
			{
				var saved = editor.SaveDirtyContainedEditors(true, false);
				if (saved)
				{
					// Assert: The reflection is needed in order to bypass the try catch
					// which sends friendly error messages to the error log.
					var type = cloudProv.GetType();
					var cloudSyncMethod = type.GetMethod(nameof(IDistributedProvider.CloudSync));
					try
					{
						cloudSyncMethod.Invoke(cloudProv, null);
					}
					catch (Exception e)
					{
						// Invoke wraps the method's exception in a TargetInvocationException, so
						// the inner exception's message is reported when there is one.
						Application.Shared.PrimaryEditor.UA.ReportException((e.InnerException ?? e).Message);
					}
				}
			}
			return true;
		}

		#endregion //Command Routing

		#region Helpers
		/// <summary>
		/// False when the user or licence is missing, so a logged-out session counts as lacking the
		/// role.
		/// </summary>
		private bool IsAuthorUser()
		{
			if (this.DraneMexModel?.User == null || this.DraneMexModel?.License == null)
			{
				return false;
			}

			return this.DraneMexModel.User.HasLicenseRole(this.DraneMexModel.License.Id, CentralRoleType.Author);
		}

		#endregion
	}
}

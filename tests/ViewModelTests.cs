/*
 * Tests that drive the cloud view models the way the host application does: the cloud pane, the
 * title bar account control, the login, bind and import dialogs, the project sorter and the
 * progress console. Helpers build a pane on the shared model, controller, dialogs and process
 * service, then read whether a command is enabled through the pane's responder methods. The bind
 * and reopen helpers do the steps the pane takes after its dialog, so the later tests start from a
 * bound and reopened project. Many steps go on asynchronously after a command returns, so the
 * tests wait on model state with WaitFor before they assert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CloudApiKit.Domain;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudKit;
using TELTATRO.CloudKit.Domain.Projects;
using TELTATRO.CloudWpfKit.Controls.TitleBarAccount;
using TELTATRO.CloudWpfKit.Model;
using TELTATRO.CloudWpfKit.ViewModels;
using TELTATRO.CoreKit;
using TELTATRO.Kits;
using Xunit;

namespace TELTATRO.CloudWpfKit.Tests
{
	public class ViewModelTests : CloudTest
	{
		CloudPaneViewModel NewPane()
		{
			// The pane gets the client from the shared container, so it uses the same client that
			// the licence check further down resolves.
			return new CloudPaneViewModel(Model, TorbeTraContainer.Shared.Resolve<TELTATRO.CloudApiKit.Interfaces.IDraneMexClient>(),
				new CloudPaneProjectViewModel(Model), new CloudPaneWebBrowserViewModel(), Ribbon, Controller, Dialogs, Processes, null);
		}

		/// <summary>
		/// Reports a command as enabled only when the pane handles it and leaves the context
		/// enabled. Because of the short-circuit, OnCommand is asked only when OnUpdateCommand does
		/// not handle the command.
		/// </summary>
		static bool Enabled(IResponderAsync pane, Command command)
		{
			var cc = new CommandContext(command, true);
			return (pane.OnUpdateCommand(cc) || pane.OnCommand(cc)) && cc.Enabled;
		}

		async Task AssertLoggedOutEverywhere()
		{
			Assert.Null(Model.User);
			Assert.False(await Controller.Authorize());
			// A new client for the selected server's API must also fail to authorize, so the
			// logout is checked from a client that shares nothing with the controller.
			Assert.False(await new DraneMexClient(Model.SelectedServerSubdomain.Api, null).Authorize());
		}

		/// <summary>Bind refreshes the licence through the host's client and goes on only while it is active.</summary>
		async Task AssertBindsLicenceCheckPasses()
		{
			// Goes through the client from the container, not through the controller.
			await TorbeTraContainer.Shared.Resolve<IDraneMexClient>().RefreshLicenseStatus();
			Assert.Equal(LicenseActivationType.Active, Model.License.LicenseActivationStatus);
		}

		[Fact]
		public async Task Pane_login_signs_in_the_controller_too_and_the_title_bar_logs_both_out()
		{
			// This user has a seat that is not active, so the correct password still gets the
			// licence message.
			var lapsed = NewUser(activeSeat: false);
			NewUser();
			Store.AddClaim("Projects", ClaimType.DownloadProject.ToString());
			var pane = NewPane();
			var login = new CommandContext(new CloudLoginCommand(), false);

			Dialogs.UserName = UserName;
			Dialogs.Password = "wrong";
			// Login with the wrong password fails and shows a page message that mentions the
			// password.
			pane.OnCommand(login);
			Assert.Contains("password", Dialogs.PageMessage);
			Dialogs.UserName = lapsed;
			Dialogs.Password = "secret";
			pane.OnCommand(login);
			Assert.Contains("active license", Dialogs.PageMessage);
			// After both failures, nobody may be signed in on the model, the controller or a fresh
			// client.
			await AssertLoggedOutEverywhere();

			Dialogs.UserName = UserName;
			pane.OnCommand(login);
			// Login goes on after OnCommand returns, so the test waits until both the licence and
			// the permissions map are filled in.
			WaitFor(() => Model.License != null && !Controller.PermissionsMap.IsEmpty);
			Assert.Equal(UserName, Model.User.UserName);
			await AssertBindsLicenceCheckPasses();

			// Logout from the title bar must also end the session that the pane started.
			await new TitleBarLoginControlViewModel(Model, Controller).OnCommandAsync(new CommandContext(new CloudLogoutCommand(), false));
			await AssertLoggedOutEverywhere();
		}

		/// <summary>Binds the open project as the pane does after its dialog.</summary>
		async Task<int> BindAsThePaneDoes(CatapultProject project, string name = null)
		{
			// Read before binding, so the repository step below depends on the provider state the
			// project had before BindLocalProject.
			var hasLocalGit = project.HasLocalGitProvider;
			var id = BindLocalProject(project, name);
			// Only a project without a local Git provider needs the extra step that ties a
			// repository to the online project.
			if (!hasLocalGit)
				await Controller.BindRepoToProjectAsync(Editor, project);
			await Controller.SetProjectInfoAsync(project);
			return id;
		}

		/// <summary>Binds the open project as the pane does, then reopens it: the pane looks it up, setting the licence last.</summary>
		async Task<int> BindAndReopen(CatapultProject project)
		{
			var id = await BindAsThePaneDoes(project);
			// Clears the controller's project, so reopening has to look it up again from scratch.
			Controller.ClearProject();
			Editor.Open(project.SourceUrl);
			WaitFor(() => Model.License != null);
			return id;
		}

		[Fact]
		public async Task Pane_looks_up_the_open_project_on_login_and_on_open()
		{
			var pane = NewPane();
			await LogInNewUser();
			var bound = OpenLocalProject(Unique("Bound"));
			await BindAsThePaneDoes(bound);
			await Controller.LogoutAsync();
			// The bound project is opened while logged out, so no lookup can happen before the
			// login below.
			Editor.Open(bound.SourceUrl);

			await LogIn();

			// Logging in looks up the open project; the dashboard shows up asynchronously.
			WaitFor(() => Model.ProjectDashboard != null);
			Assert.True(Enabled(pane, new CloudPushProjectCommand()));
			OpenLocalProject(Unique("Plain"));
			// Opening a project that was never bound clears the dashboard, which turns push off
			// and bind on.
			Assert.Null(Model.ProjectDashboard);
			Assert.True(Enabled(pane, new CloudBindProjectCommand()));
			Assert.False(Enabled(pane, new CloudPushProjectCommand()));
		}

		[Fact]
		public async Task Reopened_project_with_another_remote_unbinds_only_central()
		{
			var pane = NewPane();
			await LogInNewUser();
			var project = OpenLocalProject(Unique("Origin"), "SourceControlBound=\"true\" SourceControlProviderType=\"Git\"", gitRepository: true);
			// Adds a second remote, so after binding the project has both "origin" and "central".
			GitCommand.Run(project.RootUrl.ToFileSystemPath(), "remote", "add", "origin", Path.Combine(Root, "origin.git"));
			await BindAndReopen(project);

			// The pane's first branch, confirmed.
			Assert.True(Editor.SourceControlProvider == Editor.CloudProvider & Editor.CloudProvider.Remotes.Count > 1);
			Editor.CloudProvider.RemoveRemote("central");
			Editor.Project.ContentCentralId = null;
			Editor.Project.Save();
			Controller.ClearProject();
			// Runs the project info step again with the central id cleared, so the pane now offers
			// Bind and the licence stays set.
			await Controller.SetProjectInfoAsync(Editor.Project);

			Assert.Equal(new[] { "origin" }, Editor.CloudProvider.Remotes.Keys);
			Assert.True(Enabled(pane, new CloudBindProjectCommand()));
			Assert.NotNull(Model.License);

			// Opened again, the project is unbound and keeps its other remote.
			Assert.DoesNotContain("ContentCentralId", File.ReadAllText(project.SourceUrl.ToFileSystemPath()));
			Editor.Open(project.SourceUrl);
			WaitFor(() => Model.License != null);
			Assert.Null(Model.ProjectDashboard); // Unbind is off without a dashboard.
			Assert.True(Enabled(pane, new CloudBindProjectCommand()));
			Assert.False(Enabled(pane, new CloudPushProjectCommand()));
			// The "origin" remote survives the unbind.
			Assert.Equal(new[] { "origin" }, ((IDistributedProvider)Editor.SourceControlProvider).Remotes.Keys);
		}

		[Fact]
		public async Task Host_unbind_tells_the_provider_and_binding_again_works()
		{
			var pane = NewPane();
			await LogInNewUser();
			var project = OpenLocalProject(Unique("Central"));
			await BindAndReopen(project);

			// This project has only the central remote, so the first branch does not apply and the
			// host's unbind command is used.
			Assert.False(Editor.SourceControlProvider == Editor.CloudProvider & Editor.CloudProvider.Remotes.Count > 1);
			// Routes the unbind command to the pane with the cloud provider as its target, which
			// clears the dashboard.
			CommandRouter.TryInvoke(Application.Shared.PrimaryEditor, pane, new ProjectUnbindFromSourceControlCommand(), Editor.CloudProvider);
			Assert.Null(Model.ProjectDashboard);
			await Controller.SetProjectInfoAsync(Editor.Project);
			Assert.True(Enabled(pane, new CloudBindProjectCommand()));
			await AssertBindsLicenceCheckPasses();

			// Binds again under a new name, because the first online project keeps its name.
			await BindAsThePaneDoes(Editor.Project, Unique("Again"));

			Assert.True(Enabled(pane, new CloudPushProjectCommand()));
		}

		[Fact]
		public async Task Push_of_a_reopened_project_reaches_the_online_repository_and_project()
		{
			var pane = NewPane();
			await LogInNewUser();
			var project = OpenLocalProject(Unique("Pushed"));
			var id = await BindAndReopen(project);
			var folder = project.RootUrl.ToFileSystemPath();
			// Changes and commits a topic locally, so the push has a new commit to send.
			File.WriteAllText(Path.Combine(folder, "Content", "Topic.htm"), "<html><body>Changed</body></html>");
			GitCommand.Run(folder, "commit", "-am", "Changed the topic");
			// Reads the online project's UpdatedOn through the store, so the value can be compared
			// before and after the push.
			DateTime UpdatedOn() => Store.Update(s => s.Projects.Single(p => p.Id == id).UpdatedOn);
			var before = UpdatedOn();

			// As the pane pushes through the editor's cloud provider.
			Controller.SaveAuthentication(((ISourceControlProvider)Editor.CloudProvider).WorkingFolder);
			new FileSourceControlPushCommand { DesiredRemote = "central" }.Execute(pane);

			// The online master must now point at the same commit as the local HEAD.
			Assert.Equal(GitCommand.Run(folder, "rev-parse", "HEAD"), GitCommand.Run(RepositoryOf(id), "rev-parse", "master"));
			// The push must also move the online project's update time forward.
			Assert.True(UpdatedOn() > before);
		}

		[Fact]
		public async Task Pane_refresh_reaches_the_controller()
		{
			await LogInNewUser();
			var id = NewOnlineProject();
			await Controller.LookupProject(id);
			// The status changes in the store only after the lookup, so only a refresh can show
			// Archived.
			Store.Update(s => s.Projects.Single(p => p.Id == id).Status = ProjectStatus.Archived);
			var pane = NewPane();

			Assert.True(Enabled(pane, new ViewRefreshCommand()));
			// Refresh runs through the pane's command path, and when it is done the pane no longer
			// reports that it is refreshing.
			pane.OnCommand(new CommandContext(new ViewRefreshCommand(), false));

			Assert.Equal(ProjectStatus.Archived, Model.ProjectDashboard.Status);
			Assert.False(pane.IsRefreshingData);
		}

		[Fact]
		public async Task Pane_opens_the_portal_through_the_process_service()
		{
			await LogInNewUser();

			NewPane().OnCommand(new CommandContext(new CloudOpenPortalCommand(), false));

			// Opening the portal starts exactly one process, at the selected server's portal
			// address.
			Assert.Equal(Model.SelectedServerSubdomain.Portal, Processes.Started.Single());
		}

		[Fact]
		public async Task Bind_and_push_follow_the_user_the_open_project_and_the_dashboard()
		{
			var pane = NewPane();
			var project = OpenLocalProject("Notes");
			// While nobody is logged in, Bind stays off even with a project open.
			Assert.False(Enabled(pane, new CloudBindProjectCommand()));

			await LogInNewUser();
			Assert.True(Enabled(pane, new CloudBindProjectCommand()));
			Assert.False(Enabled(pane, new CloudPushProjectCommand()));

			var id = NewOnlineProject();
			// Setting the central id and looking the project up fills the dashboard, which turns
			// Bind off and Push on.
			project.ContentCentralId = id;
			await Controller.LookupProject(id);
			Assert.False(Enabled(pane, new CloudBindProjectCommand()));
			Assert.True(Enabled(pane, new CloudPushProjectCommand()));
		}

		[Fact]
		public async Task Title_bar_login_signs_in_the_host_client_too_and_the_pane_logs_both_out()
		{
			Dialogs.UserName = NewUser();
			Dialogs.Password = "secret";
			var titleBar = new TitleBarLoginControlViewModel(Model, Controller);
			// While logged out, the tooltip is the login text.
			Assert.Equal(titleBar.LoginToolTipText, titleBar.ToolTipText);

			// Login from the title bar goes on asynchronously, so the test waits for the licence
			// before checking that it is logged in.
			titleBar.LoginCommand.Execute(null);
			WaitFor(() => Model.License != null);
			Assert.True(titleBar.IsLoggedIn);
			Assert.Equal(titleBar.LoggedInToolTipText, titleBar.ToolTipText);
			await AssertBindsLicenceCheckPasses();

			// Once logged in, the login command toggles the account pop-up: the first call opens
			// it and the second closes it.
			titleBar.LoginCommand.Execute(null);
			Assert.True(titleBar.IsPopUpOpen);
			titleBar.LoginCommand.Execute(null);
			Assert.False(titleBar.IsPopUpOpen);

			// Logout from the pane must also end the session that the title bar started.
			await NewPane().OnCommandAsync(new CommandContext(new CloudLogoutCommand(), false));
			await AssertLoggedOutEverywhere();
		}

		[Fact]
		public void Login_dialog_takes_the_first_session_and_closes()
		{
			var dialog = new CentralLoginDialogViewModel(Model);
			var closed = new List<bool?>();
			dialog.RequestWindowClose += (s, result) => closed.Add(result);

			dialog.SetAuthSession("https://portal.example/login", new CloudAuthSession { Host = "acme.online.example", AccessToken = "token" });
			// The second session is ignored. Only the first one sets the result, the subdomain and
			// the one close request.
			dialog.SetAuthSession("https://portal.example/login", new CloudAuthSession { Host = "other.online.example" });

			// The API address is built from the first session's host as an https URL with a
			// trailing slash, and the subdomain is its first label, "acme".
			Assert.Equal("https://acme.online.example/", dialog.LoginResult.ApiUrl);
			Assert.Equal("token", dialog.LoginResult.AuthSession.AccessToken);
			Assert.Equal("acme", Model.SelectedServerSubdomain.Subdomain);
			Assert.Equal(new bool?[] { true }, closed);
		}

		[Fact]
		public async Task Import_selection_loads_sorted_projects_and_checks_permissions()
		{
			NewUser();
			var download = Store.AddClaim("Projects", ClaimType.DownloadProject.ToString());
			// The download claim is granted on the licence, not on one project, so it covers every
			// project under that licence.
			Store.Grant(UserId, download, LicenseId, null);
			var prefix = Unique("Import");
			// The names differ only in " 10" and " 2", to check that the list is sorted by numeric
			// value.
			foreach (var name in new[] { " Project 10", " Project 2" })
				Store.AddProject(prefix + name, LicenseId, ProjectStatus.Active, UserId);
			var withClaim = LicenseId;
			// A second licence with an online project but no download claim. Choosing it must
			// report that permission is lacking.
			LicenseId = Store.AddLicense(Unique("Key"), 1000);
			Store.AddSeat(LicenseId, UserId, true, "Author");
			NewOnlineProject();
			await LogIn();
			var select = new ImportProjectSelectViewModel(Model, Ribbon, Controller) { SelectedFolder = Root };

			select.SelectedLicense = (await Controller.GetUserLicenses()).Single(l => l.Id == withClaim);
			WaitFor(() => select.IsImportReady);
			// "Project 2" comes before "Project 10" because the sort compares the numbers by
			// value, not as text.
			Assert.EndsWith("Project 2", select.UserProjects[0].Name);
			Assert.EndsWith("Project 10", select.UserProjects[1].Name);
			Assert.False(select.IsDualBound);
			Assert.False(select.IsPermissionLacking);

			select.SelectedLicense = (await Controller.GetUserLicenses()).Single(l => l.Id == LicenseId);
			// Switching the licence checks permissions again; without the claim, import stops
			// being ready.
			WaitFor(() => select.IsPermissionLacking);
			Assert.False(select.IsImportReady);
		}

		[Fact]
		public async Task Import_OK_follows_the_download_claim_of_the_chosen_project()
		{
			NewUser();
			var prefix = Unique("Claimed");
			var without = Store.AddProject(prefix + " 1", LicenseId, ProjectStatus.Active, UserId);
			var with = Store.AddProject(prefix + " 2", LicenseId, ProjectStatus.Active, UserId);
			// Only the second project gets the download claim, as a grant on that project.
			Store.Grant(UserId, Store.AddClaim("Projects", ClaimType.DownloadProject.ToString()), null, with);
			await LogIn();
			var select = new ImportProjectSelectViewModel(Model, Ribbon, Controller) { SelectedFolder = Root, SelectedLicense = Model.License };
			// Waits until validation has finished. The first selected project, the one without the
			// claim, leaves permission lacking.
			WaitFor(() => select.IsPermissionLacking && !select.IsValidating);
			Assert.Equal(without, select.SelectedProject.Id);

			// Choosing the project that has the claim clears the lack of permission and makes
			// import ready.
			select.SelectedProject = select.UserProjects.Single(p => p.Id == with);

			WaitFor(() => select.IsImportReady);
			Assert.False(select.IsPermissionLacking);
		}

		[Fact]
		public void Import_open_opens_the_chosen_project_and_closes()
		{
			var file = Path.Combine(Root, Unique("found") + ".flprj");
			// A minimal project file is enough for the open dialog to load it as the editor's
			// project.
			File.WriteAllText(file, "<CatapultProject />");
			var open = new ImportProjectOpenViewModel();
			var closed = false;
			open.RequestWindowClose += (s, result) => closed = true;

			open.Initialize(new[] { file });
			// The open command opens the file in the editor and then asks the window to close.
			open.OpenButtonCommand.Execute(null);

			Assert.Equal(file, Editor.Project.SourceUrl.ToFileSystemPath());
			Assert.True(closed);
		}

		[Fact]
		public void Bind_dialog_enables_OK_for_a_name_and_a_licence()
		{
			var bind = new BindProjectWindowViewModel(Model, Controller, null);
			var model = new BindProjectModel { ProjectName = "Guide" };

			bind.BindModel = model;
			// A name alone does not make the bind input valid; a licence is also needed, and an
			// empty name makes it invalid again.
			Assert.False(bind.IsInputValid);
			model.SelectedLicense = new TELTATRO.CloudApiKit.Models.License.LicenseSimpleModel { Id = 1 };
			Assert.True(bind.IsInputValid);
			model.ProjectName = "";
			Assert.False(bind.IsInputValid);
		}

		[Fact]
		public void Project_sorter_orders_numbers_by_value_and_nulls_last()
		{
			var projects = new List<ProjectSimplifiedWithTeamAndUserModel>
			{
				new ProjectSimplifiedWithTeamAndUserModel { Name = "Project 10" }, null, new ProjectSimplifiedWithTeamAndUserModel { Name = "Project 2" },
			};

			// The sorter compares the number in each name by value and puts null entries last: 2
			// before 10, then null.
			projects.Sort(new ProjectSorter());

			Assert.Equal(new[] { "Project 2", "Project 10", null }, projects.Select(p => p?.Name));
		}

		[Fact]
		public void Progress_console_reports_to_either_progress_model()
		{
			// One console has both the new progress view model and the old progress model, the
			// other has only the old model.
			var current = new ProgressConsole { ProgressViewModel = new ProgressViewModel(), Progress = new ProgressModel() };
			var legacy = new ProgressConsole { Progress = new ProgressModel() };

			((IConsole)current).Log(null, "  Cloning...\n");
			// The maximum is 10 and the value starts at 3; adding 2 gives 5.
			legacy.SetProgress(3, 10);
			((IConsole)legacy).IncProgress(2);

			Assert.Equal("Cloning...", current.ProgressViewModel.Log.Single());
			Assert.Equal("Cloning...", current.Progress.Log.Single());
			Assert.Equal(10, legacy.Progress.PrimaryMaximum);
			Assert.Equal(5, legacy.Progress.PrimaryValue);
		}
	}
}

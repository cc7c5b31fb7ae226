/*
 * Integration tests that drive the cloud controller against a shared test store and real Git
 * repositories. Each test first creates users, licences, seats, claims or online projects through
 * the store, then calls a controller method and checks the result in the controller, the shared
 * model, the store, or the Git history on disk. The cases cover login, logout, paging, push
 * permissions, binding, importing and refresh.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CloudApiKit.Enums;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudKit;
using TELTATRO.CloudKit.Domain;
using TELTATRO.CloudKit.Domain.Projects;
using TELTATRO.CoreKit;
using TELTATRO.Kits;
using Xunit;

namespace TELTATRO.CloudWpfKit.Tests
{
	public class DraneMexControllerTests : CloudTest
	{
		[Fact]
		public async Task Login_checks_the_password_and_an_active_seat()
		{
			// The lapsed user gets a seat that is not active, so a correct password must still
			// fail with the expiry message.
			var lapsed = NewUser(activeSeat: false);
			var name = NewUser();
			var ua = new RecordingUserAssistant();

			// Each failed login leaves a message in the recording assistant, and Last() reads the
			// newest one, so the two checks cannot see each other's text.
			Assert.False(await Controller.Login(name, "wrong", ua));
			Assert.Contains("username and password are correct", ua.Messages.Last());
			Assert.False(await Controller.Login(lapsed, "secret", ua));
			Assert.Contains("license has expired", ua.Messages.Last());
			// Neither failure may leave a user on the model; only the correct password for an
			// active seat sets it.
			Assert.Null(Model.User);

			Assert.True(await Controller.Login(name, "secret", ua));
			Assert.Equal(name, Model.User.UserName);
			Assert.True(Controller.IsLoggedIn);
		}

		[Fact]
		public async Task Logout_ends_the_session()
		{
			await LogInNewUser();

			await Controller.LogoutAsync();

			Assert.Null(Model.User);
			// Authorize is checked after logout, so the session is gone from the controller as
			// well as from the model.
			Assert.False(await Controller.Authorize());
		}

		[Fact]
		public async Task Project_list_gathers_every_page()
		{
			await LogInNewUser();
			// Seven member projects are created so the controller has to go past one result page.
			// The non-member project must not show up in the list.
			var mine = Enumerable.Range(0, 7).Select(i => NewOnlineProject()).ToList();
			NewOnlineProject(member: false);

			var projects = await Controller.GetUserProjects(LicenseId);

			// The returned ids are sorted before they are compared with the ids in the order they
			// were created.
			Assert.Equal(mine, projects.Select(p => p.Id).OrderBy(i => i));
		}

		[Fact]
		public async Task Push_permission_reaches_the_names_the_panes_read()
		{
			NewUser();
			var push = Store.AddClaim("Source control", ClaimType.GitPush.ToString());
			await LogIn();
			OpenLocalProject("Manual");
			// Local function that grants the push claim on one project and then passes the id on,
			// so the calls can be nested inside Check.
			int Granted(int project) { Store.Grant(UserId, push, null, project); return project; }
			// Clears the controller's current project before each permission check, so every case
			// starts with no project looked up.
			CloudPermissionStatus Check(int project) { Controller.ClearProject(); return Controller.CanPushToRemote(Editor, project); }

			Assert.Equal(CloudPermissionStatus.Granted, Check(Granted(NewOnlineProject())));
			Assert.Equal(CloudPermissionStatus.ProjectArchived, Check(Granted(NewOnlineProject(ProjectStatus.Archived))));
			Assert.Equal(CloudPermissionStatus.NoProjectPermission, Check(Granted(NewOnlineProject(member: false))));
			// This project is never passed to Granted, so it has membership but no push claim.
			Assert.Equal(CloudPermissionStatus.NoPushPermission, Check(NewOnlineProject()));

			var active = LicenseId;
			// A new licence with an inactive seat becomes the current licence, and the next check
			// reports LicenseExpired.
			LicenseId = Store.AddLicense(Unique("Lapsed"), 10000000);
			Store.AddSeat(LicenseId, UserId, false, "Author");
			Assert.Equal(CloudPermissionStatus.LicenseExpired, Check(Granted(NewOnlineProject())));

			// With 10 instead of 10000000 as the licence's second argument, the check after the
			// lookup reports InsufficientServerStorage.
			LicenseId = Store.AddLicense(Unique("Small"), 10);
			Store.AddSeat(LicenseId, UserId, true, "Author");
			var small = Granted(NewOnlineProject());
			// This case looks the project up and calls CanPushToRemote without clearing it first,
			// unlike Check.
			await Controller.LookupProject(small);
			Assert.Equal(CloudPermissionStatus.InsufficientServerStorage, Controller.CanPushToRemote(Editor, small));
		}

		[Fact]
		public async Task Push_gives_a_bound_git_project_its_missing_central_remote()
		{
			await LogInNewUser();
			var id = NewOnlineProject();
			// The project is marked as bound to Git with a central id and has a real repository,
			// but no "central" remote yet.
			var project = OpenLocalProject(Unique("Git"), $"SourceControlBound=\"true\" SourceControlProviderType=\"Git\" ContentCentralId=\"{id}\"", gitRepository: true);

			await Controller.InitRemoteIfBoundAndMissingAsync(id);

			// The new "central" remote must point at the online project's repository.
			Assert.Equal(RepositoryOf(id), GitCommand.Run(project.RootUrl.ToFileSystemPath(), "remote", "get-url", "central").Trim());
		}

		[Fact]
		public async Task Bind_uploads_the_project_and_records_its_central_id()
		{
			await LogInNewUser();
			var name = Unique("Guide");
			var project = OpenLocalProject(name);

			var id = BindLocalProject(project);

			await Controller.LookupProject(id);
			Assert.Equal(name, Model.ProjectDashboard.Name);
			// Lists every file on master of the online repository to check that the project file
			// and its topic were uploaded.
			var files = GitCommand.Run(RepositoryOf(id), "ls-tree", "-r", "--name-only", "master");
			Assert.Contains(name + ".flprj", files);
			Assert.Contains("Content/Topic.htm", files);
			// Reloads the project file from disk, so the test checks the central id that was
			// saved, not only the copy in memory.
			var saved = new CatapultProject();
			saved.Load(project.SourceUrl);
			Assert.Equal(id, saved.ContentCentralId);
		}

		[Fact]
		public async Task Bind_to_a_taken_repository_name_fails_and_clears_the_central_id()
		{
			await LogInNewUser();
			var name = Unique("Taken");
			// An online project with the same name already exists, so binding under that name
			// collides.
			Store.AddProject(name, LicenseId, ProjectStatus.Active, UserId);
			var project = OpenLocalProject(name);
			var model = await Controller.GetBindProjectModelAsync(project);
			model.SelectedLicense = model.UserLicenses.Single();

			var status = Controller.BindProject(Editor, project, model);

			// NotEqual(true) accepts both false and null for WasBound.
			Assert.NotEqual(true, status.WasBound);
			Assert.IsType<CloudControllerBindException>(Assert.Single(status.Errors));
			// After the failure, the local project must not keep a central id.
			Assert.Null(project.ContentCentralId);
		}

		[Fact]
		public async Task Import_clones_the_project_with_the_central_remote()
		{
			await LogInNewUser();
			var name = Unique("Handbook");
			var id = BindLocalProject(OpenLocalProject(name));
			var destination = new Url(Path.Combine(Root, "imports", name));

			// The import model carries only the chosen project's id and name.
			var imported = await Controller.ImportProject(Editor, new ImportDraneMexModel { SelectedProject = new ProjectSimplifiedWithTeamAndUserModel { Id = id, Name = name } }, destination);

			Assert.True(imported);
			// The clone has exactly one remote, and its name is "central".
			Assert.Equal("central", GitCommand.Run(destination.ToFileSystemPath(), "remote").Trim());
			Assert.Equal(RepositoryOf(id), GitCommand.Run(destination.ToFileSystemPath(), "remote", "get-url", "central").Trim());
			Assert.True(File.Exists(Path.Combine(destination.ToFileSystemPath(), name + ".flprj")));
		}

		[Fact]
		public async Task Dual_bound_means_bound_to_another_provider()
		{
			await LogInNewUser();
			// This project is bound to a provider other than Git before cloud binding, so it
			// counts as dual bound; the plain one does not.
			var other = BindLocalProject(OpenLocalProject(Unique("Perforce"), "SourceControlBound=\"true\" SourceControlProviderType=\"Perforce\""));
			var plain = BindLocalProject(OpenLocalProject(Unique("Plain")));

			Assert.True(await Controller.GetProjectIsDualBound(other));
			Assert.False(await Controller.GetProjectIsDualBound(plain));
		}

		[Fact]
		public async Task Refresh_reloads_the_selected_project()
		{
			await LogInNewUser();
			var id = NewOnlineProject();
			await Controller.LookupProject(id);
			// The store changes the status after the lookup, so only a reload can show Archived.
			Store.Update(s => s.Projects.Single(p => p.Id == id).Status = ProjectStatus.Archived);

			await Controller.Refresh();

			Assert.Equal(ProjectStatus.Archived, Model.ProjectDashboard.Status);
		}
	}
}

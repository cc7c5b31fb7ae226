/*
 * Gives each xUnit test of the online-service kit a fresh host: a new Application holding one
 * editor, and a StructureMap container whose controller, model, dialog, process and ribbon
 * registrations point at this instance's objects and fakes. The static constructor points the
 * settings and store environment variables under one temporary folder shared by the whole run,
 * before any instance builds its store. Tests call NewUser to add a user with a licence and seat,
 * then log in through the controller, and write, open and bind local projects. The fakes replace
 * WPF: they record messages and started processes, and drive the sign-in page without a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StructureMap;
using TELTATRO.AppKit;
using TELTATRO.AppKit.WebBrowser;
using TELTATRO.CatapultMdiEditorKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CloudApiKit;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudKit;
using TELTATRO.CloudKit.Domain.Projects;
using TELTATRO.CloudWpfKit.Controls.TitleBarAccount;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Interfaces;
using TELTATRO.Kits;
using TELTATRO.RibbonKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.CloudWpfKit.Tests
{
	/// <summary>
	/// Each test gets the host's part as the example program sets it up: an editor, the container
	/// and the online service's store, which the test fills. The container holds the registrations
	/// of DependencyInjectionRegistry that name no WPF type (Mono has no WPF).
	/// </summary>
	public abstract class CloudTest
	{
		/// <summary>
		/// Static, so every test of a run shares this folder; the GUID keeps separate runs apart.
		/// </summary>
		protected static readonly string Root = Path.Combine(Path.GetTempPath(), "cloudwpfkit-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Static field initializers, Root included, run before this body, and this body runs
		/// before the first instance is built, so both variables already point under Root when
		/// Store's initializer runs.
		/// </summary>
		static CloudTest()
		{
			Environment.SetEnvironmentVariable("TELTATRO_SETTINGS", Path.Combine(Root, "settings", "settings.xml"));
			Environment.SetEnvironmentVariable(DraneMexConstants.StoreSetting, Path.Combine(Root, "store"));
		}

		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own store object,
		/// editor, fakes and controller.
		/// </summary>
		protected readonly DraneMexStore Store = new DraneMexStore(DraneMexConstants.StoreFolder);
		protected readonly DraneMexModel Model;
		protected readonly CatapultMdiEditor Editor = new CatapultMdiEditor();
		protected readonly FakeDialogService Dialogs = new FakeDialogService();
		protected readonly FakeProcessService Processes = new FakeProcessService();
		protected readonly CentralDebugRibbonViewModel Ribbon = new CentralDebugRibbonViewModel();
		protected readonly DraneMexController Controller;
		protected string UserName;
		protected string UserId;
		protected int LicenseId;

		protected CloudTest()
		{
			// Replacing Application.Shared drops the previous test's application, so the only
			// editor registered is this instance's Editor.
			Application.Shared = new Application();
			Application.Shared.Editors.Add(Editor);
			// Built before the container so the instance registered below is the same one tests
			// read through the Model field.
			Model = new DraneMexModel();
			TorbeTraContainer.Shared = new TorbeTraContainer(new Container(c =>
			{
				// Singleton, so the Controller resolved below is the instance that anything else
				// resolving IDraneMexProvider from this container receives.
				c.For<IDraneMexProvider>().Use<DraneMexController>().Singleton();
				c.For<DraneMexModel>().Use(Model);
				c.For<IDialogService>().Use(Dialogs);
				c.For<IProcessService>().Use(Processes);
				c.For<CentralDebugRibbonViewModel>().Use(Ribbon);
				c.For<IDraneMexClient>().Use<DraneMexApiClient>();
			}));
			Controller = (DraneMexController)TorbeTraContainer.Shared.Resolve<IDraneMexProvider>();
			// The store's one session outlives a test: each test starts logged out.
			Controller.CleanUp();
		}

		/// <summary>
		/// For example, Unique("user") gives "user " followed by the first 8 hex digits of a new
		/// GUID, which keeps names apart in the store.
		/// </summary>
		protected static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

		/// <summary>Adds a user whose seat on a new licence, with the Author role, is active or not.</summary>
		protected string NewUser(bool activeSeat = true, long storage = 10000000)
		{
			// Sets UserName, UserId and LicenseId, which LogIn and NewOnlineProject read, so it
			// has to run before them; "secret" is the password LogIn sends.
			UserName = Unique("user");
			UserId = Store.AddUser(UserName, "secret", "Ada", "Lovelace", "ada@example.com");
			LicenseId = Store.AddLicense(Unique("Key"), storage);
			Store.AddSeat(LicenseId, UserId, activeSeat, "Author");
			return UserName;
		}

		protected async Task LogInNewUser()
		{
			NewUser();
			await LogIn();
		}

		/// <summary>
		/// The RecordingUserAssistant records every message and gets false for each Yes/No or
		/// OK/Cancel question.
		/// </summary>
		protected async Task LogIn() => Assert.True(await Controller.Login(UserName, "secret", new RecordingUserAssistant()));

		protected int NewOnlineProject(ProjectStatus status = ProjectStatus.Active, bool member = true)
		{
			// With member false the project has no members at all, not even this user; the licence
			// is the one from the latest NewUser.
			return Store.AddProject(Unique("Online"), LicenseId, status, member ? new[] { UserId } : new string[0]);
		}

		/// <summary>Writes a project file with a topic and a target, and opens it in the editor.</summary>
		protected CatapultProject OpenLocalProject(string name, string attributes = "", bool gitRepository = false)
		{
			var folder = Path.Combine(Root, "local", Guid.NewGuid().ToString("N"));
			if (gitRepository)
				GitCommand.Run(Directory.CreateDirectory(folder).FullName, "init");
			Directory.CreateDirectory(Path.Combine(folder, "Content"));
			Directory.CreateDirectory(Path.Combine(folder, "Project", "Targets"));
			File.WriteAllText(Path.Combine(folder, "Content", "Topic.htm"), "<html><body>Topic</body></html>");
			File.WriteAllText(Path.Combine(folder, "Project", "Targets", "Html5.fltar"), "<CatapultTarget />");
			var file = Path.Combine(folder, name + ".flprj");
			// attributes is pasted raw into the root element, e.g. SourceControlBound="true"
			// ContentCentralId="5", and CatapultProject's properties read these values back.
			File.WriteAllText(file, "<CatapultProject " + attributes + " />");
			Editor.Open(new Url(file));
			return Editor.Project;
		}

		/// <summary>Binds a new local project through the controller, as the panes do after their dialog.</summary>
		protected int BindLocalProject(CatapultProject project, string name = null)
		{
			// .Result blocks on the async call; the user's first licence is picked, and a null
			// name keeps the name the model proposed.
			var model = Controller.GetBindProjectModelAsync(project).Result;
			model.SelectedLicense = model.UserLicenses[0];
			model.ProjectName = name ?? model.ProjectName;
			var status = Controller.BindProject(Editor, project, model);
			// The failure message is the single error if there is one, or else the first of the
			// list.
			Assert.True(status.WasBound, status.Error?.Message ?? status.Errors?[0].Message);
			// ContentCentralId is a long?, so the explicit cast to int throws if it is still null.
			return (int)project.ContentCentralId;
		}

		protected string RepositoryOf(int projectId) => Store.Update(s => s.Projects.Find(p => p.Id == projectId).Repository);

		/// <summary>
		/// SpinUntil polls for up to 30 seconds; the test fails if the condition has not become
		/// true by then.
		/// </summary>
		protected static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)));
	}

	public class RecordingUserAssistant : IUserAssistant
	{
		public List<string> Messages { get; } = new List<string>();
		public void ConfirmOK(string message) => Messages.Add(message);
		public bool ConfirmYesNo(string message) { Messages.Add(message); return false; }
		public bool ConfirmOKCancel(string message) { Messages.Add(message); return false; }
		public void ReportException(string message) => Messages.Add(message);
	}

	/// <summary>No WPF here: the login dialog's part is done as CentralLoginDialog does it, over the stand-in sign-in page.</summary>
	public class FakeDialogService : IDialogService
	{
		/// <summary>
		/// Tests set UserName and Password before a login; afterwards PageMessage holds what SignIn
		/// returned, the service's message when it refuses.
		/// </summary>
		public string UserName, Password, PageMessage;
		public T GetDialog<T>() => default(T);

		public DialogResponse<CloudLoginResult> ShowLoginDialog()
		{
			var dialog = new CentralLoginDialogViewModel(TorbeTraContainer.Shared.Resolve<DraneMexModel>());
			var browser = new SignInBrowser(() => dialog.BrowserAddress);
			var script = new WebBrowserScript();
			script.DataReceived += async (_, e) =>
			{
				var data = (IDictionary<string, object>)e.Data;
				var session = DynamicJsonHelper.Convert<CloudAuthSession>(data["auth"]);
				// DnsSafeHost drops any port, e.g. a Host of "localhost:5000" gives "localhost",
				// so it can match the cookie's Domain.
				var domain = new Uri("https://" + session.Host).DnsSafeHost;
				// Single throws unless exactly one bearer-token cookie exists for that domain.
				var cookie = (await browser.ReadCookiesAsync()).Single(c => c.Name == "__Host-BearerToken" && c.Domain == domain);
				// The cookie value is URL-escaped and is unescaped before it becomes the access
				// token.
				session.AccessToken = Uri.UnescapeDataString(cookie.Value);
				dialog.SetAuthSession(browser.Address, session);
			};
			browser.ObjectForScripting = script;
			PageMessage = browser.SignIn(UserName, Password).Result;
			// The response is accepted only when the view model holds a login result once SignIn
			// has returned.
			return new DialogResponse<CloudLoginResult>(dialog.LoginResult != null, dialog.LoginResult);
		}

		/// <summary>
		/// Runs the task on the thread pool and blocks until it ends; a fault comes out of Wait as
		/// an AggregateException.
		/// </summary>
		public void ShowProgressDialog(Func<Task> task, string titleText) => Task.Run(task).Wait();
		public DialogResponse ShowWpfDialog<T>(T dialog) => new DialogResponse(false);
	}

	public class FakeProcessService : IProcessService
	{
		public List<string> Started { get; } = new List<string>();
		/// <summary>
		/// Records the name instead of starting a process, so tests can check what would have been
		/// opened.
		/// </summary>
		public void StartProcess(string fileName) => Started.Add(fileName);
	}
}

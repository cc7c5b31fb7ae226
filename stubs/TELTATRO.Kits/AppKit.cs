// Stand-in for the host program (TELTATRO.AppKit): the application and its editors, commands and
// their routing, controllers, progress and login dialogs, user messages. No UI of its own.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TELTATRO.CatapultMdiEditorKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
	public class Application
	{
		public static Application Shared { get; set; } = new Application();

		public List<Editor> Editors { get; } = new List<Editor>();

		public Editor PrimaryEditor => PrimaryMdiEditor;

		public CatapultMdiEditor PrimaryMdiEditor => Editors.OfType<CatapultMdiEditor>().FirstOrDefault();

		/// <summary>No folder dialog here: answers the folder a test or a try has set.</summary>
		public IUrl FolderToSelect { get; set; }

		public IUrl SelectFolder(Editor owner, string title) => FolderToSelect;

		public ISourceControlProvider TryLoadSourceControlProvider(string key, IUrl gitFolder, IUrl currentUrl, IUrl rootUrl, string name, object options, bool cloudBased)
		{
			var provider = (ISourceControlProvider)ComponentLoader.TryLoadComponent(new Url("app:TELTATRO.SourceSafeKit.dll"),
				"TELTATRO.SourceSafeKit.GitProvider", new[] { typeof(IResponder) }, new object[] { PrimaryEditor });
			provider.WorkingFolder = rootUrl;
			((IDistributedProvider)provider).CloudBased = cloudBased;
			return provider;
		}
	}

	public class Editor : Controller, IResponder, IWin32Window, IDraneMexServiceProvider
	{
		public IDraneMexProvider DraneMexProvider => TorbeTraContainer.Shared?.Resolve<IDraneMexProvider>();

		public IUserAssistant UA { get; set; } = new UserAssistent();

		/// <summary>The root editor hands out the container's IDraneMexProvider.</summary>
		public Editor MainRootEditor => this;

		public event EventHandler<UrlEventArgs> FileOpened;

		public IntPtr Handle => IntPtr.Zero;

		public IWin32Window GetParentWindow(Editor editor) => this;

		protected void OnFileOpened(Url url) => FileOpened?.Invoke(this, new UrlEventArgs(url));

		public virtual IResponder GetFirstResponder() => this;
		public virtual IResponder GetNextResponder() => null;
		public virtual bool OnCommand(CommandContext cc) => false;
		public void UpdateUI() { }
	}

	public interface IUserAssistant
	{
		void ConfirmOK(string message);
		bool ConfirmYesNo(string message);
		bool ConfirmOKCancel(string message);
		void ReportException(string message);
	}

	/// <summary>Writes each message to the console; questions get the answer set in Answer.</summary>
	public class UserAssistent : IUserAssistant
	{
		public static bool Answer { get; set; }

		public void ConfirmOK(string message) => Console.WriteLine(message);
		public bool ConfirmYesNo(string message) { Console.WriteLine(message); return Answer; }
		public bool ConfirmOKCancel(string message) { Console.WriteLine(message); return Answer; }
		public void ReportException(string message) => Console.WriteLine(message);
	}

	public interface IResponder
	{
		IResponder GetFirstResponder();
		IResponder GetNextResponder();
		bool OnCommand(CommandContext cc);
		void UpdateUI();
	}

	public interface IResponderAsync : IResponder
	{
		bool OnUpdateCommand(CommandContext cc);
		Task<bool> OnCommandAsync(CommandContext cc);
	}

	public interface IResponderController
	{
		bool OnCommand(CommandContext cc);
	}

	public interface IResponderControllerAsync : IResponderController
	{
		bool OnUpdateCommand(CommandContext cc);
		Task<bool> OnCommandAsync(CommandContext cc);
	}

	public interface IPaneView : IResponder
	{
	}

	public class CommandContext
	{
		public CommandContext(Command command, bool inUpdate)
		{
			Command = command;
			InUpdate = inUpdate;
		}

		public Command Command { get; }
		public bool InUpdate { get; }
		public bool Enabled { get; set; }
		public bool Visible { get; set; } = true;
	}

	/// <summary>A command of the host's ribbon and menus; a WPF button sends it to the responder in its CommandParameter.</summary>
	public class Command : System.Windows.Input.ICommand
	{
		event EventHandler System.Windows.Input.ICommand.CanExecuteChanged { add { } remove { } }

		bool System.Windows.Input.ICommand.CanExecute(object parameter) => true;

		void System.Windows.Input.ICommand.Execute(object parameter) => _ = CommandRouter.InvokeAsync(parameter as IResponder, this);

		public virtual string MenuTitle => GetType().Name;
		public virtual string ToolTipText => MenuTitle;
		public virtual ToolStripItemDisplayStyle DisplayStyle => ToolStripItemDisplayStyle.ImageAndText;
		public virtual Image Image => null;

		/// <summary>Runs the command on the first responder that takes it.</summary>
		public virtual void Execute(IResponder responder)
		{
			CommandRouter.TryInvoke(Application.Shared.PrimaryEditor, responder, this, null);
		}

		public static CommandMenuStrip NewContextMenuStrip(IResponder responder) => new CommandMenuStrip();
	}

	public class CommandMenuStrip
	{
		public System.Windows.Controls.ContextMenu NewContextMenu() => new System.Windows.Controls.ContextMenu();
	}

	/// <summary>
	/// Routes a command along the responder chain: the update pass asks whether it is enabled, then
	/// the command runs on the first responder that handles it.
	/// </summary>
	public static class CommandRouter
	{
		static IEnumerable<IResponder> Chain(IResponder responder)
		{
			for (var r = responder?.GetFirstResponder(); r != null; r = r == r.GetNextResponder() ? null : r.GetNextResponder())
				yield return r;
		}

		public static bool IsEnabled(IResponder responder, Command command)
		{
			var cc = new CommandContext(command, true);
			foreach (var r in Chain(responder))
				if ((r is IResponderAsync a && a.OnUpdateCommand(cc)) || r.OnCommand(cc))
					return cc.Enabled;
			return false;
		}

		public static async Task<bool> InvokeAsync(IResponder responder, Command command)
		{
			var cc = new CommandContext(command, false);
			foreach (var r in Chain(responder))
				if ((r is IResponderAsync a && await a.OnCommandAsync(cc)) || r.OnCommand(cc))
					return true;
			return false;
		}

		public static bool TryInvoke(Editor editor, IResponder responder, Command command, object parameter)
		{
			var cc = new CommandContext(command, false);
			if (Chain(responder).Any(r => r.OnCommand(cc)))
				return true;
			// The host's own commands do their work here.
			return command is IHostCommand host && host.Run(editor, parameter);
		}

		public static void UpdateUI(IResponder responder) => responder?.UpdateUI();

		public static IResponder FindResponder(System.Windows.DependencyObject element)
		{
			for (var e = element; e != null; e = System.Windows.LogicalTreeHelper.GetParent(e))
				if (e is IResponder r)
					return r;
			return null;
		}
	}

	interface IHostCommand
	{
		bool Run(Editor editor, object parameter);
	}

	public class ViewRefreshCommand : Command
	{
	}

	/// <summary>Pushes the open project through the editor's source control provider.</summary>
	public class FileSourceControlPushCommand : Command, IHostCommand
	{
		public string DesiredRemote { get; set; }

		public bool Run(Editor editor, object parameter)
		{
			if (!(Application.Shared.PrimaryMdiEditor?.SourceControlProvider is IDistributedProvider provider))
				return false;
			foreach (var remote in DesiredRemote != null ? new[] { DesiredRemote } : provider.Remotes.Keys.ToArray())
				provider.Push(remote);
			return true;
		}
	}

	/// <summary>Removes the open project's source control binding, the online one included.</summary>
	public class ProjectUnbindFromSourceControlCommand : Command, IHostCommand
	{
		public bool Run(Editor editor, object parameter)
		{
			var mdi = Application.Shared.PrimaryMdiEditor;
			if (!(mdi?.GetCurrentProject() is CatapultProject project))
				return false;
			(mdi.SourceControlProvider as IDisposable)?.Dispose();
			mdi.SourceControlProvider = null;
			mdi.CloudProvider = null;
			mdi.DraneMexProvider?.ClearProject();
			project.SourceControlProvider = null;
			project.SourceControlBound = false;
			project.SourceControlProviderType = null;
			project.RemoveCentralBinding();
			project.Save();
			return true;
		}
	}

	public interface IController
	{
		ExecContext ExecContext { get; set; }
	}

	public class Controller : IController
	{
		public ExecContext ExecContext { get; set; } = new ExecContext(null);
	}

	public class ResponderController : Controller
	{
		public ResponderController(IResponder next) { Next = next; }

		public IResponder Next { get; }

		public virtual void SetProgress(int v, int max) => ExecContext?.IConsole?.SetProgress(v, max);
		public virtual void SetProgress2(int v, int max) => ExecContext?.IConsole?.SetProgress2(v, max);
		public void IncProgress(int d) => ExecContext?.IConsole?.IncProgress(d);
		public void IncProgress2(int d) => ExecContext?.IConsole?.IncProgress2(d);
	}

	/// <summary>Where a job writes its output: the console set here, else standard output.</summary>
	public class ExecContext
	{
		public ExecContext(Editor editor) { Editor = editor; }

		public Editor Editor { get; }
		public IConsole IConsole { get; set; }
		public object Win32RefWindow => Editor;

		public void LogOutput(string message)
		{
			if (IConsole != null)
				IConsole.Log(null, message);
			else
				Console.WriteLine(message);
		}
	}

	/// <summary>No dialog here: runs the background job on its own thread and answers OK, or Abort when it throws.</summary>
	public class ThreadProgressDialog : IDisposable
	{
		public string Text { get; set; }
		public bool DelayVisibility { get; set; }
		public bool AbortBackgroundThreadOnCancel { get; set; }

		public event EventHandler BackgroundJob;

		public void InitLocalizedStrings() { }

		public DialogResult Run(IWin32Window owner)
		{
			Exception error = null;
			var thread = new Thread(() =>
			{
				try { BackgroundJob?.Invoke(this, EventArgs.Empty); }
				catch (Exception e) { error = e; }
			});
			thread.Start();
			thread.Join();
			return error == null ? DialogResult.OK : DialogResult.Abort;
		}

		public void Dispose() { }
	}

	public interface ILoginProvider
	{
		Url ServerUrl { get; }
		string User { get; }
		string Password { get; }
	}

	/// <summary>The host's login dialog is not here: it is always cancelled.</summary>
	public class LoginDialog : IDisposable
	{
		public List<ILoginProvider> LoginProviders { get; set; }
		public bool RequireDomain { get; set; }
		public bool PersistCredentials { get; set; }
		public string RegistryFolder { get; set; }
		public ILoginProvider LoginProvider { get; set; }

		public DialogResult Run(IWin32Window owner) => DialogResult.Cancel;

		public void Dispose() { }
	}

	public static class SharedStrings
	{
		public static string DialogOK => "OK";
		public static string DialogCancel => "Cancel";
	}

	public static class ComponentLoader
	{
		public static object TryLoadComponent(Url assembly, string typeName, Type[] types, object[] arguments)
		{
			try
			{
				var type = Assembly.LoadFrom(assembly.ToFileSystemPath()).GetType(typeName, true);
				return type.GetConstructor(types).Invoke(arguments);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}

	public static class WpfIntegration
	{
		public static IWin32Window GetWin32Window(System.Windows.Media.Visual visual) => Application.Shared.PrimaryEditor;
	}

	public enum DialogAllResult { OK, Cancel }

	public enum CheckOutAction { Automatic }

	public enum KeepCheckedOutActionType { KeepCheckedOut }

	public enum FileSetAction { SourceControlBind }

	public class FileSetEventArgs : EventArgs
	{
		public FileSetEventArgs(FileSetAction action, IUrl url) { Action = action; Url = url; }
		public FileSetAction Action { get; }
		public IUrl Url { get; }
	}

	public delegate void FileSetEventHandler(object sender, FileSetEventArgs e);

	/// <summary>The remote a push went to.</summary>
	public class PushEventArgs : EventArgs
	{
		public PushEventArgs(string remoteName) { RemoteName = remoteName; }
		public string RemoteName { get; }
	}

	public interface ISourceControlProject : IProject
	{
		long? ContentCentralId { get; set; }
		Url SourceUrl { get; }
		ISourceControlProvider SourceControlProvider { get; set; }
		bool SourceControlBound { get; set; }
		string SourceControlProviderType { get; set; }
		string SourceControlDatabase { get; }
		string SourceControlDatabaseRoot { get; }
		bool HasLocalGitProvider { get; }
		void RemoveCentralBinding();
		void Save();
	}

	public interface ISourceControlProvider : IDisposable
	{
		bool IsGit { get; }
		bool Failed { get; }
		bool HasTorbeTraCentralRemote { get; }
		IUrl WorkingFolder { get; set; }
		IUrl DatabaseRoot { get; set; }
		IUrl LocalCacheFolder { get; set; }
		UrlList ExcludeFolders { get; set; }
		KeepCheckedOutActionType KeepCheckedOutAction { get; set; }
		event FileSetEventHandler FileSetEvent;
		void RefreshWatch(Url url);
		bool CheckIn(UrlList files, string message);
		bool CheckOut(UrlList files);
		bool CheckOut(UrlList files, bool recursive, bool getLatest, ExecContext context);
		bool VerifyMasterWithUI(string remoteName, bool showUI);
	}

	public interface IDistributedProvider
	{
		Dictionary<string, Url> Remotes { get; }
		bool CloudBased { get; set; }
		string FirstCommitId { get; }
		event EventHandler PushEvent;
		void InitLocal(IUrl folder);
		bool StageFiles(UrlList files, string message);
		void AddRemote(string url, string name);
		void RemoveRemote(string name);
		void Push(string remoteName);
		void CloneRemote(Url remote, IUrl folder);
		void CloneRemote(Url remote, IUrl gitFolder, bool bare, IUrl workingFolder);
		void CloudSync();
	}

	public interface ICertificateProvider
	{
		IUrl PublicKeyFile { get; set; }
		IUrl PrivateKeyFile { get; set; }
	}
}

namespace TELTATRO.AppKit.ApplicationResources.Shared
{
	/// <summary>The host's art is not here: any image address gives a blank small image.</summary>
	public static class ExternalImageManager
	{
		public static Image GetTransparentImage(Url url, bool large) => new Bitmap(large ? 32 : 16, large ? 32 : 16);
	}
}

namespace TELTATRO.AppKit.WebBrowser
{
	public interface IWebBrowser
	{
		string Address { get; }
		string ObjectForScriptingName { get; set; }
		object ObjectForScripting { get; set; }
		void ClearLocalStorage();
		Task<List<BrowserCookie>> ReadCookiesAsync();
	}

	public class BrowserCookie
	{
		public string Name { get; set; }
		public string Domain { get; set; }
		public string Value { get; set; }
	}

	public class WebBrowserScript
	{
		public int Version { get; set; }
		public event EventHandler<WebBrowserScriptEventArgs> DataReceived;

		/// <summary>What a page's script posts to the host object.</summary>
		public void PostMessage(object data) => DataReceived?.Invoke(this, new WebBrowserScriptEventArgs { Data = data });
	}

	/// <summary>
	/// The sign-in web page is not rebuilt: this browser stands in for it. It signs in on the online
	/// service's replacement and, on success, does for the login dialog what the page does: it posts
	/// the "login" message and keeps the session in the host's __Host-BearerToken cookie.
	/// </summary>
	public class SignInBrowser : IWebBrowser
	{
		readonly Func<string> address;
		readonly List<BrowserCookie> cookies = new List<BrowserCookie>();

		public SignInBrowser(Func<string> address) { this.address = address; }

		public string Address => address();
		public string ObjectForScriptingName { get; set; }
		public object ObjectForScripting { get; set; }

		public void ClearLocalStorage() => cookies.Clear();

		public Task<List<BrowserCookie>> ReadCookiesAsync() => Task.FromResult(cookies.ToList());

		/// <summary>Returns the service's message when it refuses the sign-in, else null.</summary>
		public async Task<string> SignIn(string userName, string password)
		{
			var page = new Uri(Address);
			var client = new CloudKit.DraneMexClient(page.AbsoluteUri, null);
			var status = await client.Login(userName, password);
			if (!status.Item1)
				return status.Item2;
			var host = page.Host == "" ? "localhost" : page.Host;
			cookies.Add(new BrowserCookie { Name = "__Host-BearerToken", Domain = host, Value = Uri.EscapeDataString(client.RefreshTokenHandler.SessionToken.AccessToken) });
			IDictionary<string, object> auth = new System.Dynamic.ExpandoObject(), data = new System.Dynamic.ExpandoObject();
			auth["Host"] = host;
			data["type"] = "login";
			data["auth"] = auth;
			(ObjectForScripting as WebBrowserScript)?.PostMessage(data);
			return null;
		}
	}

	public class WebBrowserScriptEventArgs : EventArgs
	{
		public object Data { get; set; }
	}
}

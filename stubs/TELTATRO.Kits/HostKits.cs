// Stand-ins for the host's project, editor, licensing, ribbon and interface kits
// (TELTATRO.CatapultProjectKit, CatapultMdiEditorKit, LicensingKit, RibbonKit, CommonInterfacesKit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CommonInterfacesKit
{
	public interface IProject
	{
	}

	public interface IProjectTool
	{
		void OpenTool(IProject project);
		void CloseTool();
	}

	public interface IDraneMexPaneView
	{
	}
}

namespace TELTATRO.CatapultProjectKit
{
	/// <summary>A Flare project: an XML file whose root attributes hold its settings, beside its Content/ and Project/ folders.</summary>
	public class CatapultProject : ISourceControlProject, IDisposable
	{
		XElement root = new XElement("CatapultProject");

		public Url SourceUrl { get; private set; }
		public Url RootUrl => SourceUrl.ToBaseUrl();
		public Url ContentFolder => RootUrl.AddFolder("Content");
		public Url ProjectDataFolder => RootUrl.AddFolder("Project");
		public Url OutputFolder => RootUrl.AddFolder("Output");
		public Url UsersFolder => ProjectDataFolder.AddFolder("Users");
		public Url AnalyzerFolder => RootUrl.AddFolder("Analyzer");
		public Url BackupsFolder => RootUrl.AddFolder("Backup");
		public Url ArchivedReportsFolder => RootUrl.AddFolder("Reports");
		public Url SourceControlLocalCacheFolder => RootUrl.AddFolder("SourceControlCache");
		public Url FileSyncCacheFolder => RootUrl.AddFolder("FileSyncCache");

		public ISourceControlProvider SourceControlProvider { get; set; }
		public bool HasLocalGitProvider => SourceControlProvider?.IsGit == true;

		string this[string name]
		{
			get => (string)root.Attribute(name);
			set => root.SetAttributeValue(name, value);
		}

		public long? ContentCentralId
		{
			get => long.TryParse(this["ContentCentralId"], out var id) ? id : (long?)null;
			set => this["ContentCentralId"] = value?.ToString();
		}

		public bool SourceControlBound
		{
			get => this["SourceControlBound"] == "true";
			set => this["SourceControlBound"] = value ? "true" : null;
		}

		public string SourceControlProviderType { get => this["SourceControlProviderType"]; set => this["SourceControlProviderType"] = value; }
		public string SourceControlDatabase => this["SourceControlDatabase"];
		public string SourceControlDatabaseRoot => this["SourceControlDatabaseRoot"];
		public string ProjectGuid { get => this["ProjectGuid"]; set => this["ProjectGuid"] = value; }

		public void Load(IUrl url)
		{
			SourceUrl = url.ToUrl();
			root = XElement.Load(url.ToFileSystemPath());
		}

		public void Save() => root.Save(SourceUrl.ToFileSystemPath());

		public void RemoveCentralBinding() => ContentCentralId = null;

		public UrlList CollectContentFiles(string pattern) => FileSystem.Shared.CollectFiles(ContentFolder, pattern, FileTreeOperation.AcceptDescent);
		public UrlList CollectProjectFiles(string pattern) => FileSystem.Shared.CollectFiles(ProjectDataFolder, pattern, FileTreeOperation.AcceptDescent);

		public void PauseScans() { }
		public void ResumeScans() { }

		public void Dispose() { }
	}
}

namespace TELTATRO.CatapultMdiEditorKit
{
	/// <summary>The host's primary editor: opens a .flprj and binds it to its git provider when it is bound.</summary>
	public class CatapultMdiEditor : Editor
	{
		public CatapultProject Project { get; private set; }
		public ISourceControlProvider SourceControlProvider { get; set; }
		public IDistributedProvider CloudProvider { get; set; }
		public int DisableIdleEvents { get; set; }

		public IProject GetCurrentProject() => Project;

		public void Open(Url url)
		{
			var project = new CatapultProject();
			project.Load(url);
			Project = project;
			SourceControlProvider = null;
			CloudProvider = null;
			if (project.SourceControlBound && Directory.Exists(project.RootUrl.AddFolder(".git").ToFileSystemPath()))
				SourceControlProvider = project.SourceControlProvider = Application.Shared.TryLoadSourceControlProvider(null, null, null, project.RootUrl, project.SourceControlProviderType, null, false);
			// A project bound to the online service has its git provider, with the central remote, as its cloud provider.
			if (SourceControlProvider?.HasTorbeTraCentralRemote == true)
			{
				CloudProvider = (IDistributedProvider)SourceControlProvider;
				CloudProvider.PushEvent += OnSourceControlPushHandler;
			}
			OnFileOpened(url);
		}

		public void Save() => Project?.Save();

		public DialogAllResult TryCheckOut(UrlList files, CheckOutAction action) => DialogAllResult.OK;

		public bool SaveDirtyContainedEditors(bool prompt, bool all) => true;

		public void AttachToSourceControl(CatapultProject project, bool prompt) => SourceControlProvider = project.SourceControlProvider;

		public void AttachToRfs() { }

		public void OnFileSetEvent1(object sender, FileSetEventArgs e) { }

		public void OnMainThreadFileSetEvent(FileSetEventArgs e) { }

		/// <summary>Hands a push on to the online service's provider, as a background job; the provider heeds only the central remote.</summary>
		public void OnSourceControlPushHandler(object sender, EventArgs e)
		{
			if (!(e is PushEventArgs push) || !(Project?.ContentCentralId is long id))
				return;
			using (var job = new ThreadProgressDialog())
			{
				job.BackgroundJob += (s, a) => DraneMexProvider?.OnPushToRemote(push.RemoteName, (int)id);
				job.Run(this);
			}
		}
	}
}

namespace TELTATRO.LicensingKit
{
	public static class LicenseController
	{
		public static string MachineFingerprint => Environment.MachineName.GetHashCode().ToString("X8");
	}

	/// <summary>An RSA key pair in two files under the settings folder.</summary>
	public class RsaKeyProvider
	{
		public RsaKeyProvider(string name)
		{
			var folder = Path.Combine(Registry.Shared.Folder, "keys");
			Directory.CreateDirectory(folder);
			PrivateKeyPath = new Url(folder, (name ?? "default") + ".key");
			PublicKeyPath = new Url(folder, (name ?? "default") + ".pub");
		}

		public Url PublicKeyPath { get; }
		public Url PrivateKeyPath { get; }
		public string PublicKey => PublicKeyPath.DoesFileExist() ? File.ReadAllText(PublicKeyPath.ToFileSystemPath()) : null;

		public bool GenerateKeys()
		{
			using (var rsa = new RSACryptoServiceProvider(2048))
			{
				File.WriteAllText(PrivateKeyPath.ToFileSystemPath(), rsa.ToXmlString(true));
				File.WriteAllText(PublicKeyPath.ToFileSystemPath(), rsa.ToXmlString(false));
			}
			return true;
		}
	}

	/// <summary>Credentials for a remote, kept in a file under the settings folder.</summary>
	public class PasswordSafe
	{
		readonly string file;
		readonly XElement credentials = new XElement("credentials");

		public PasswordSafe(string name, object options)
		{
			file = Path.Combine(Registry.Shared.Folder, "safe", name + ".xml");
		}

		public void AddCredential(string remote, string working, string privateKey, string publicKey)
		{
			credentials.Add(new XElement("credential", new XAttribute("remote", remote), new XAttribute("working", working),
				new XAttribute("private", privateKey), new XAttribute("public", publicKey)));
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			credentials.Save(file);
		}
	}
}

namespace TELTATRO.RibbonKit
{
	public class CentralDebugRibbonViewModel : PropertyChangedBase
	{
		bool isWebBrowserMode;
		public bool IsWebBrowserMode { get => isWebBrowserMode; set => SetProperty(ref isWebBrowserMode, value); }

		public bool IsShowingPreloadingBanner { get; set; }
	}
}

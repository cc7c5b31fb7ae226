// Stand-in for the host's git provider (TELTATRO.SourceSafeKit.GitProvider): a real repository
// through the git command line. The host loads it by file name, so it is copied beside the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.Kits;

namespace TELTATRO.SourceSafeKit
{
	public class GitProvider : ResponderController, ISourceControlProvider, IDistributedProvider, ICertificateProvider
	{
		public GitProvider(IResponder next) : base(next)
		{
		}

		public bool IsGit => true;
		public bool Failed { get; private set; }
		public bool CloudBased { get; set; }
		public IUrl WorkingFolder { get; set; }
		public IUrl DatabaseRoot { get; set; }
		public IUrl LocalCacheFolder { get; set; }
		public UrlList ExcludeFolders { get; set; }
		public KeepCheckedOutActionType KeepCheckedOutAction { get; set; }
		public IUrl PublicKeyFile { get; set; }
		public IUrl PrivateKeyFile { get; set; }

		public event FileSetEventHandler FileSetEvent;
		public event EventHandler PushEvent;

		string Git(params string[] arguments) => GitIn(WorkingFolder.ToFileSystemPath(), arguments);

		string GitIn(string folder, params string[] arguments)
		{
			var output = GitCommand.Run(folder, out var exitCode, arguments);
			if (exitCode != 0)
			{
				Failed = true;
				ExecContext?.LogOutput(output);
				return null;
			}
			return output;
		}

		string Config(string scope, string name) => GitCommand.Run(WorkingFolder?.ToFileSystemPath() ?? Registry.Shared.Folder, "config", scope, name)?.Trim() ?? "";

		public string GlobalName { get => Config("--global", "user.name"); set => GitIn(Registry.Shared.Folder, "config", "--global", "user.name", value); }
		public string GlobalEmail { get => Config("--global", "user.email"); set => GitIn(Registry.Shared.Folder, "config", "--global", "user.email", value); }
		public string LocalName { set => Git("config", "user.name", value); }
		public string LocalEmail { set => Git("config", "user.email", value); }

		public Dictionary<string, Url> Remotes
		{
			get
			{
				var remotes = new Dictionary<string, Url>();
				foreach (var line in (GitCommand.Run(WorkingFolder.ToFileSystemPath(), "remote", "-v") ?? "").Split('\n'))
				{
					// "name<TAB>address (fetch)": the address may hold spaces.
					var parts = line.Split(new[] { '\t' }, 2);
					if (parts.Length > 1 && !remotes.ContainsKey(parts[0]))
						remotes[parts[0]] = new Url(parts[1].Substring(0, parts[1].LastIndexOf(" (")));
				}
				return remotes;
			}
		}

		public bool HasTorbeTraCentralRemote => Remotes.ContainsKey(CloudApiKit.Helpers.DraneMexConstants.TorbeTraCentralRemoteName);

		public string FirstCommitId => GitCommand.Run(WorkingFolder.ToFileSystemPath(), "rev-list", "--max-parents=0", "HEAD")?.Split('\n').First().Trim();

		/// <summary>Makes the folder a repository whose .gitignore leaves out the project's generated folders.</summary>
		public void InitLocal(IUrl folder)
		{
			WorkingFolder = folder;
			Git("init", "--initial-branch=master");
			var ignore = folder.AddFile(".gitignore").ToFileSystemPath();
			if (!File.Exists(ignore))
				File.WriteAllText(ignore, "Output/\nAnalyzer/\nBackup/\nReports/\nSourceControlCache/\nFileSyncCache/\nProject/Users/\n");
		}

		public bool StageFiles(UrlList files, string message)
		{
			foreach (var file in files.Where(f => f.DoesFileExist() || f.DoesDirectoryExist()))
				if (Git("add", "--", file.ToFileSystemPath()) == null)
					return false;
			return Git("commit", "-m", message) != null;
		}

		public bool CheckIn(UrlList files, string message)
		{
			StageFiles(files, message);
			return !Failed;
		}

		public bool CheckOut(UrlList files) => true;

		public bool CheckOut(UrlList files, bool recursive, bool getLatest, ExecContext context) => true;

		public void AddRemote(string url, string name) => Git("remote", "add", name, url);

		public void RemoveRemote(string name)
		{
			if (Remotes.ContainsKey(name))
				Git("remote", "remove", name);
		}

		public void Push(string remoteName)
		{
			if (Git("push", remoteName, "HEAD:master") != null)
				PushEvent?.Invoke(this, new PushEventArgs(remoteName));
		}

		public void CloneRemote(Url remote, IUrl folder)
		{
			WorkingFolder = folder;
			Directory.CreateDirectory(folder.ToBaseUrl().ToFileSystemPath());
			GitIn(folder.ToBaseUrl().ToFileSystemPath(), "clone", remote.ToFileSystemPath(), folder.ToFileSystemPath());
		}

		/// <summary>Puts the remote's history into gitFolder as the repository of the files already in workingFolder.</summary>
		public void CloneRemote(Url remote, IUrl gitFolder, bool bare, IUrl workingFolder)
		{
			WorkingFolder = workingFolder;
			GitIn(workingFolder.ToFileSystemPath(), "clone", "--bare", remote.ToFileSystemPath(), gitFolder.ToFileSystemPath());
			Git("config", "core.bare", "false");
			Git("reset");
		}

		/// <summary>Records every change of the working folder and pushes it to the online service.</summary>
		public void CloudSync()
		{
			Git("add", "-A");
			Git("commit", "-m", "Synchronized with Flare Online");
			Push(CloudApiKit.Helpers.DraneMexConstants.TorbeTraCentralRemoteName);
		}

		public bool VerifyMasterWithUI(string remoteName, bool showUI) => Git("rev-parse", "--abbrev-ref", "HEAD")?.Trim() == "master";

		public void RefreshWatch(Url url) => FileSetEvent?.Invoke(this, new FileSetEventArgs(FileSetAction.SourceControlBind, url));

		public void Dispose()
		{
		}
	}
}

/*
 * Connects the desktop editor to an online project service: logging in, looking up the account,
 * licences, projects and permissions, and binding or cloning a local project to the service's git
 * repositories. DraneMexClient makes the server calls. DraneMexModel holds the shared session
 * state: the user, the selected project, its info and its licence. Most lookups write into that
 * model, and the later permission and storage checks read it back. Blocking UI entry points run
 * the async client calls inside a ThreadProgressDialog background job and wait on the results.
 * Each SSH operation first makes or reuses an RSA key pair, uploads the public key for the user
 * and machine, and stores a credential for the working folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using TELTATRO.AppKit;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using IWin32Window = System.Windows.Forms.IWin32Window;
using TELTATRO.WpfKit;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using DialogResult = System.Windows.Forms.DialogResult;
using Application = TELTATRO.AppKit.Application;
using TELTATRO.CloudApiKit.Models.SourceControl;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CloudKit;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudApiKit.Models.Common;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.CloudApiKit.Models.Permissions;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudKit.Domain.Projects;
using TELTATRO.CloudKit.Domain;
using TELTATRO.LicensingKit;
using TELTATRO.CoreKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CatapultMdiEditorKit;
using IO = System.IO;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CloudApiKit.Enums;


namespace TELTATRO.CloudWpfKit
{
	/// <summary>
	/// Public methods that need a user assume one was set by AfterLoginLookups or a login path.
	/// Most of the bind, import and key methods read mModel.User.Id without a null check.
	/// </summary>
	public class DraneMexController : Controller, IDraneMexProvider, IDisposable
	{
		/// <summary>
		/// Replaced by Initialize and ShowLoginDialog, so any session held by an earlier client is
		/// dropped with it.
		/// </summary>
		DraneMexClient mClient;
		DraneMexModel mModel;
		ServerLocation mServer;
		/// <summary>
		/// Permission categories keyed by category id. UserPermissions.InitializeSet resolves
		/// permissions through this map. It is replaced as a whole rather than edited: empty after
		/// IntializeCaches, and null when the server returns no categories.
		/// </summary>
		ConcurrentDictionary<int, PermissionCategoryModel> mPermissionsMap;
		public ConcurrentDictionary<int, PermissionCategoryModel> PermissionsMap { get { return mPermissionsMap; } }
		public ServerLocation Server { get { return mServer; } }

		public DraneMexController (DraneMexModel model)
		{
			mModel = model;

			// The cache must exist before any lookup, because CheckPermissions can pass
			// PermissionsMap before a login has filled it.
			IntializeCaches ();
			Initialize (new ServerLocation { ApiPath = model.SelectedServer.Api, PortalPath = model.SelectedServer.Portal });
		}

		public void Initialize (ServerLocation server)
		{
			// Only the server and client are swapped here. The model, including any user and
			// selected project, is left as it was.
			mServer = server;
			mClient = new DraneMexClient (server.ApiPath, "YOUR_CLIENT_ID");
	    }

		public async Task<Tuple<bool, string>> Login (string username, string password)
		{
		    return await mClient.Login (username, password);
		}

		public Task LogoutAsync ()
		{
			// Cleanup runs synchronously; the completed task only satisfies the async signature.
			CleanUp ();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Shows the project's login dialog; on success its session is taken by a client for the
		/// address it names, and the account is looked up.
		/// </summary>
		public async Task ShowLoginDialog ()
		{
			var response = TorbeTraContainer.Shared.Resolve<IDialogService> ().ShowLoginDialog ();
			// A cancelled, failed or empty dialog result leaves the current client and session
			// untouched.
			if (response?.Success != true || response.Result == null)
				return;

			// A fresh client is built for the address the dialog returns, so the session it takes
			// belongs to that server and not to the one picked at construction.
			mClient = new DraneMexClient (response.Result.ApiUrl, "YOUR_CLIENT_ID");
			mClient.TakeSession (response.Result.AuthSession);
			await AfterLoginLookups ();
		}

		public async Task<bool> Authorize()
		{
		    return await mClient.Authorize();
		}

		public CloudViewModel Model
		{
			get { return mModel; }
		}

		public DraneMexModel DraneMexModel
		{
			get { return mModel; }
		}

		/// <summary>
		/// Null before any client exists. Otherwise it is rebuilt from the client's API path on
		/// each read.
		/// </summary>
		public Url HostPath { get { return mClient == null ? null : new Url (mClient.ApiPath); } }

		/// <summary>
		/// Depends only on the model having a user, not on the client's session still being valid.
		/// </summary>
		public bool IsLoggedIn { get { return mModel != null && mModel.User != null; } }

		public void OnPushToRemote (string remoteName, int centralProjectID)
		{
			// Only pushes to the fixed central remote name notify the server. Pushes to any other
			// remote are ignored here.
			if (remoteName != DraneMexConstants.MadCapCentralRemoteName)
				return;
			
			// Failures of the commit notification are discarded, so the project refresh below
			// still runs.
			try
			{
				var task = mClient.ProjectGitCommited (centralProjectID);
				task.Wait ();
				var result = task.Result;
			}
			catch 
			{
			}

			if (mModel.SelectedProject == null)
				return;

			try
			{
				// Refreshes the dashboard, info and licence of the selected project, presumably so
				// the view reflects the commit just pushed.
				LookupProject (mModel.SelectedProject.Id).Wait();
			}
			catch 
			{

			}

		}

		public CloudPermissionStatus CanPushToRemote (IWin32Window window, long? projectID = null)
		{
			// The storage check runs only when a licence is already selected, and it runs before
			// the permission check. A long project id is narrowed to int? for it.
			if (mModel.SelectedLicense != null)
				if (!CentralHasSufficientStorageForPush (mModel.SelectedLicense.Id, (projectID == null) ? null : (int?)projectID))
					return CloudPermissionStatus.InsufficientServerStorage;

			// Pushing also checks the project status, so archived or inactive projects are
			// refused. Pulling passes false and skips that status check.
			return CheckPermissions (window, projectID, TELTATRO.CloudKit.Domain.ClaimType.GitPush.ToString (), true);
		}

		public CloudPermissionStatus CanPullFromRemote (IWin32Window window, long? projectID = null)
		{
			return CheckPermissions (window, projectID, TELTATRO.CloudKit.Domain.ClaimType.GitFetch.ToString (), false);
		}

		public void SaveAuthentication(IUrl working)
		{
		    using (var tpd = new ThreadProgressDialog())
		    {
		        tpd.Text = "Installing public key...";
		        // Keys are generated again inside the job even though CreateKeyProvider already
		        // ensures a pair exists. The public key is uploaded for the user and this
		        // machine's fingerprint.
		        tpd.BackgroundJob += (arg, sender) =>
		        {
		            var keyProvider = CreateKeyProvider();
		            keyProvider.GenerateKeys();
		            if (mClient.SaveSshKey(mModel.User.Id, LicenseController.MachineFingerprint, keyProvider.PublicKey).Result)
		            {
		                // The credential is saved only when the key upload succeeds and a project
		                // is selected that has a git repository. It links the working folder to
		                // that repository's SSH URL.
		                if (mModel.SelectedProject != null)
		                {
		                    var gitProject = mClient.GetGitProject(mModel.SelectedProject.Id).Result;
		                    if (gitProject != null)
		                        SavePassword(working, new Url(gitProject.SshUrlToRepo), keyProvider.PublicKeyPath, keyProvider.PrivateKeyPath);
		                }
		            }
		        };

		        tpd.Run(ExecContext.Win32RefWindow as IWin32Window);
		    }
		}

		/// <summary>
		/// Returns the first status that applies, in this order: login refused, expired licence,
		/// dialog not OK, no project (new or unassigned), archived or deleted, user not a project
		/// member. After that it returns Ok if the claim is in either the licence or the project
		/// permission set, and otherwise a missing permission.
		/// </summary>
		CloudPermissionStatus CheckPermissions(IWin32Window window, long? projectID, string claimType, bool checkProjectStatus = true)
		{
			if (!IsLoggedIn)
				if (!Login(window))
					return CloudPermissionStatus.AuthorizationDenied;

			var licensePermissions = new UserPermissions();
			var projectPermissions = new UserPermissions();
			List<ProjectUserModel> projectUsers = null;
			bool expired = false;

			using (var tpd = new ThreadProgressDialog())
			{
				tpd.BackgroundJob += (arg, sender) =>
				{
					// With no project to look at, the job clears the selection and ends normally.
					// The dialog then returns OK and the checks below resolve to NewProject.
					if (mModel.SelectedProject == null && projectID == null)
					{
						ClearProject();
						return;
					}

					int projID = -1;
					// The already selected project takes precedence over the projectID argument.
					// For example, with project 12 selected and projectID 40 passed in, project 12
					// is looked up.
					if (mModel.SelectedProject != null)
						projID = mModel.SelectedProject.Id;
					else if (projectID != null)
						projID = (int)projectID;
					
					try
					{
						// Lookup and user-list failures are discarded. A failed lookup can leave
						// SelectedProject null, which the checks after the dialog treat as a new
						// or unassigned project.
						LookupProject (projID).Wait();
					}
					catch
					{
					}

					try
					{
						var task = mClient.GetProjectUsers (projID);
						task.Wait ();
						projectUsers = task.Result;
					}
					catch
					{
					}

					if (mModel.SelectedProject == null || mModel.SelectedLicense == null)
						return;

					// Marked expired when the user has licences but none of the activated ones
					// matches the project's licence id. Because of this, a deactivated licence
					// counts as expired.
					if (mClient.GetLicensesCurrentUser ()?.Result != null && GetUserLicenses (false).Result.Where (license => license.Id == mModel.SelectedProject?.LicenseId).Count () == 0)
						expired = true;

					List<PermissionModel> projPerms = null;
					List<PermissionModel> licensePerms = null;

					try
					{
						var projPermTask = GetUserPermissionsForProject (mModel.SelectedProject.Id);
						projPermTask.Wait ();
						projPerms = projPermTask.Result;

						var licenseTask = GetUserPermissionsForLicense (mModel.SelectedLicense.Id);
						licenseTask.Wait ();
						licensePerms = licenseTask.Result;
					}
					catch
					{

					}

					if (projPerms != null)
						projectPermissions.InitializeSet (projPerms, PermissionsMap);

					if (licensePerms != null)
						licensePermissions.InitializeSet (licensePerms, PermissionsMap);
				};

				var result = tpd.Run (window);

				// Expiry is checked before the dialog result, so it is reported even if the job
				// later ended badly.
				if (expired)
					return CloudPermissionStatus.ExpiredLicense;

				if (result != DialogResult.OK)
					return CloudPermissionStatus.AuthorizationDenied;
			}

			if (mModel.SelectedProject == null) {
				// Without a project, a known user list that lacks the current user means not
				// assigned. If the user list is unavailable, the project counts as new.
				if (projectUsers != null && projectUsers.FirstOrDefault(u=>u.UserId == mModel.User.Id) == null) {
					return CloudPermissionStatus.ProjectUniqueNotAssigned;
				} else {
					return CloudPermissionStatus.NewProject;
				}
			}

			if (checkProjectStatus)
			{
				if (mModel.SelectedProject.Status == ProjectStatus.Archived)
					return CloudPermissionStatus.ArchivedProject;
				else if (mModel.SelectedProject.Status == ProjectStatus.Inactive)
					return CloudPermissionStatus.DeletedProject;
			}
  
			if(mModel.User != null)
				if (mModel.SelectedProject == null || mModel.SelectedProject.ProjectUsers.FirstOrDefault(u=>u.UserId == mModel.User.Id) == null)
					return CloudPermissionStatus.ProjectUniqueNotAssigned;

			bool licenseContainsPerm = licensePermissions.ContainsPermission(claimType);
			bool projectContainsPerm = projectPermissions.ContainsPermission(claimType);
			if (licenseContainsPerm || projectContainsPerm)			
				return CloudPermissionStatus.Ok;

			return CloudPermissionStatus.ProjectPermissionNotAssigned;
		}

		/// <summary>
		/// Fills three model properties in sequence: dashboard, then info, then licence. A missing
		/// dashboard clears the other two.
		/// </summary>
		public async Task LookupProject(int projectId)
		{
			mModel.SelectedProject = await mClient.GetProjectDashboard (projectId);

			if (mModel.SelectedProject == null)
			{
				mModel.SelectedProjectInfo = null;
				mModel.SelectedLicense = null;
			} else {
				var projectInfo = await mClient.GetProjectInfo (projectId);
				if (projectInfo != null) {
					// Server timestamps are converted to local time once, here, before the info
					// reaches the model.
					projectInfo.CreatedOn = projectInfo.CreatedOn.ToLocalTime ();
					projectInfo.UpdatedOn = projectInfo.UpdatedOn.ToLocalTime ();
				}

				mModel.SelectedProjectInfo = projectInfo;

				// The licence is searched among all the user's licences, not only the activated
				// ones. If the licence list is null, the previous SelectedLicense is kept.
				var userLicenses = await GetUserLicenses ();
				if (userLicenses != null)
					mModel.SelectedLicense = userLicenses.FirstOrDefault (l => l.Id == mModel.SelectedProject.LicenseId);
			}
		}

		public async Task<List<LicenseSimpleModel>> GetUserLicenses (bool showAll = true)
		{
			var licenses = await mClient.GetLicensesCurrentUserSimple();
			// showAll false keeps only activated licences. A null list is returned as null in
			// either mode.
			if (licenses != null && !showAll)
				return licenses.Where(l=>l.LicenseActivationStatus == LicenseActivationType.Activated).ToList();

			return licenses;
		}

		public async Task<List<ProjectSimplifiedWithTeamAndUserModel>> GetUserProjects (int licenseId)
		{
			if (mModel?.User == null)
				return null;
			
			return await GetProjects (mModel.User.Id, licenseId);
		}

		/// <summary>
		/// Walks the server's paged results. The first call passes an empty page link, and each
		/// later call passes the previous page's NextPageLink. For example, a page whose link is
		/// "p2" followed by a page with an empty link means two calls, with both pages' items
		/// concatenated. A null page ends the loop and keeps the items gathered so far.
		/// </summary>
		internal async Task<List<ProjectSimplifiedWithTeamAndUserModel>> GetProjects (string userId, int licenseId)
		{
			var projects = new List<ProjectSimplifiedWithTeamAndUserModel> ();

			CloudList<ProjectSimplifiedWithTeamAndUserModel> list = null;
			do
			{
				var nextPageLink = list != null ? list.NextPageLink : "";

				list = await mClient.GetProjectByUser(userId, licenseId, nextPageLink);

				if (list != null && list.Items != null)
					projects.AddRange(list.Items);

			} while (list != null && !string.IsNullOrEmpty (list.NextPageLink));

			return projects;
		}

		public async Task<List<ProjectSimplifiedModel>> GetProjectsSimplified (int licenseId)
		{
			if (mModel?.User == null)
				return null;

			return await mClient.GetProjectsSimplified(licenseId);
			
		}

		public async Task<StorageInfoModel> GetStorageInfoForLicense(int licenseID)
		{
		    return await mClient.GetStorageInfoForLicense(licenseID);
		}

		public async Task<StorageInfoItemModel> GetStorageInfoForProject (int licenseID, int projectID)
		{
		    return await mClient.GetStorageInfoForProject(licenseID, projectID);
		}

		/// <summary>
		/// True only when the online project file says it is bound to a source control provider
		/// whose type is neither of the two git-style type names listed. A project with no project
		/// file returns false.
		/// </summary>
		public async Task<bool> GetProjectIsDualBound(int projectId)
		{
			var project = await TryGetSourceControlProjectAsync (projectId);

			if (project != null)
			{
				return project.SourceControlBound
						&& project.SourceControlProviderType != "Git"
						&& project.SourceControlProviderType != "Madcap Central";
			}

			return false;
		}

		/// <summary>
		/// The project file of the online project, or null when it has none.
		/// </summary>
		public async Task<ISourceControlProject> TryGetSourceControlProjectAsync(int projectId)
		{
			List<TELTATRO.CloudApiKit.Models.Project.ProjectTreeModel> projectTree = await mClient.GetProjectTree (projectId);

			// The first tree entry whose name ends with "flprj" is taken as the project file.
			var cfg = projectTree?.Where(item=>item.Name.EndsWith("flprj")).FirstOrDefault();

			if (cfg == null)
				return null;

			var projectStream = await mClient.GetProjectPathContent (projectId, cfg.Name);

			var project = new CatapultProject ();

			// The downloaded stream is written to a fresh temporary file because CatapultProject
			// loads from a URL rather than from a stream.
			var temporaryUrl = Url.GenerateTemporary ("flprj");
			FileSystem.Shared.WriteToDisk (projectStream, temporaryUrl);
			project.Load (temporaryUrl);
			return project;
		}

		public async Task<CommitResponseModel> GetCommitAsync (int projectId, string commitId)
		{
			return await mClient.GetCommit (projectId, commitId);
		}

		/// <summary>
		/// Looks up the online project of a bound project. A project with no online id keeps no
		/// dashboard from the project before it.
		/// </summary>
		public async Task SetProjectInfoAsync (ISourceControlProject project)
		{
			// The online id is cast to int for the lookup.
			if (project?.ContentCentralId != null)
				await LookupProject ((int)project.ContentCentralId);
			else
			{
				mModel.SelectedProject = null;
				mModel.SelectedProjectInfo = null;
				await SelectFirstActiveLicenseAsync ();
			}
		}

		/// <summary>
		/// Until a project's licence is looked up, the panes work on the first active licence, so
		/// binding and importing have a licence to check.
		/// </summary>
		async Task SelectFirstActiveLicenseAsync ()
		{
			// Licences are ordered by KeyLabel, so the choice is stable across calls. When there
			// is no activated licence, first is null.
			var first = (await GetUserLicenses (false))?.OrderBy (l => l.KeyLabel).FirstOrDefault ();
			// A project's licence looked up meanwhile is kept.
			if (mModel.SelectedLicense == null)
				mModel.SelectedLicense = first;
		}

		async Task GetUserPermissions(string userId)
		{
			var items = await mClient.GetUserPermissionCategories (userId);

			if (items != null)
			{
				// ToDictionary throws if the server returns two categories with the same id.
				mPermissionsMap = new ConcurrentDictionary<int, PermissionCategoryModel>(items.ToDictionary(a=>a.Id, a=>a));
			}
			else
			{
				mPermissionsMap = null;
			}
		}

		public async Task<List<PermissionModel>> GetUserPermissionsForLicense(int licenseID)
		{
			if (mModel?.User == null)
				return null;
			
			return await mClient.GetUserPermissionsForLicense (mModel.User.Id, licenseID);
		}

		public async Task<List<PermissionModel>> GetUserPermissionsForProject(int projectID)
		{
			if (mModel?.User == null)
				return null;
	
			return await mClient.GetUserPermissionsForProject (mModel.User.Id, projectID);
		}

		/// <summary>
		/// Adds the central remote only when all of these hold: the primary editor's provider is
		/// git, a user is logged in, the current project has an online id, that remote is missing,
		/// and the server returns a git project for the id.
		/// </summary>
		public async Task InitRemoteIfBoundAndMissingAsync (long? projectID)
		{
			var prov = Application.Shared.PrimaryMdiEditor.SourceControlProvider;
			if (prov != null && prov.IsGit && IsLoggedIn)
			{
				var dist = prov as IDistributedProvider;
				var project = Application.Shared.PrimaryMdiEditor.GetCurrentProject () as CatapultProject;
				if (!dist.Remotes.ContainsKey (DraneMexConstants.MadCapCentralRemoteName) && project != null)
				{
					if (project.ContentCentralId.HasValue)
					{
						var gitProject = await mClient.GetGitProject ((int)project.ContentCentralId.Value);

						if (gitProject != null)
						{
							var ssh = new Url (gitProject.SshUrlToRepo);
							var keyProvider = CreateKeyProvider ();
							// The public key is uploaded before the credential is saved, so the
							// server accepts the key the stored credential points to.
							await mClient.SaveSshKey (mModel.User.Id, LicenseController.MachineFingerprint, keyProvider.PublicKey);
							SavePassword (prov.WorkingFolder, ssh, keyProvider.PublicKeyPath, keyProvider.PrivateKeyPath);

							dist.AddRemote (ssh.ToString(), DraneMexConstants.MadCapCentralRemoteName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Clones the online project's repository into workdir/.git through a git provider loaded
		/// at runtime. Any existing .git folder is deleted first, and a failed delete is ignored.
		/// After the clone, the provider's first remote is renamed to the central remote name and
		/// the provider is marked cloud based.
		/// </summary>
		public async Task<IDistributedProvider> InitDatabaseAndAssignWorkdirAsync (IResponder responder, long id, IUrl workdir)
		{
			var gitProject = await mClient.GetGitProject ((int)id);

			var rawFolder = workdir.AddFolder (".git");
			var ssh = new Url (gitProject.SshUrlToRepo);
			var keyProvider = CreateKeyProvider ();
			await mClient.SaveSshKey (mModel.User.Id, LicenseController.MachineFingerprint, keyProvider.PublicKey);
			SavePassword (workdir, ssh, keyProvider.PublicKeyPath, keyProvider.PrivateKeyPath);

			// The git provider is created by reflection from a component DLL, with the responder
			// passed to its constructor.
			var dist = ComponentLoader.TryLoadComponent(new Url("app:TELTATRO.SourceSafeKit.dll"),
				"TELTATRO.SourceSafeKit.GitProvider", new Type[]{typeof(IResponder)}, new object[]{responder}) as IDistributedProvider;

			var prov = dist as ISourceControlProvider;
			var cert = dist as ICertificateProvider;

			prov.WorkingFolder = workdir;

			if (rawFolder.DoesDirectoryExist())
			{
				try
				{
					FileSystem.Shared.DeleteFolder(rawFolder);
				}
				catch (Exception e)
				{
					// continue
				}
			}

			cert.PublicKeyFile = keyProvider.PublicKeyPath;
			cert.PrivateKeyFile = keyProvider.PrivateKeyPath;
			dist.CloneRemote(ssh, rawFolder, true, workdir);
			// The clone's first remote is removed and re-added under the central name, so later
			// push and pull calls can find it by that name.
			var firstRemote = dist.Remotes.First();
			dist.RemoveRemote(firstRemote.Key);
			dist.AddRemote(firstRemote.Value.ToString(), DraneMexConstants.MadCapCentralRemoteName);

			dist.CloudBased = true;

			return dist;
		}

		public async Task<bool> ImportProject(IResponder responder, ImportDraneMexModel cloudModel, IUrl destinationFolder)
		{
			var gitProject = await mClient.GetGitProject (cloudModel.SelectedProject.Id);
			string ssh = gitProject.SshUrlToRepo;
			var keyProvider = CreateKeyProvider ();
			await mClient.SaveSshKey (mModel.User.Id, LicenseController.MachineFingerprint, keyProvider.PublicKey);
			SavePassword (destinationFolder, new Url (ssh), keyProvider.PublicKeyPath, keyProvider.PrivateKeyPath);

			var dist = ComponentLoader.TryLoadComponent (new Url ("app:TELTATRO.SourceSafeKit.dll"),
				"TELTATRO.SourceSafeKit.GitProvider", new Type[] { typeof (IResponder) }, new object[] { responder }) as IDistributedProvider;
			
			var cert = dist as ICertificateProvider;

			using (var prov = dist as ISourceControlProvider) {

				// The global git name and email are filled from the account only when both are
				// empty. Identity set by the user elsewhere is left alone.
				InitGlobalGitUserInfoIfNotPresent (dist);

				prov.DatabaseRoot = new Url (ssh);
				prov.WorkingFolder = destinationFolder;
				cert.PublicKeyFile = keyProvider.PublicKeyPath;
				cert.PrivateKeyFile = keyProvider.PrivateKeyPath;

				(dist as ResponderController).ExecContext = ExecContext;
				// The provider gets the controller's execution context before cloning.
				dist.CloneRemote (new Url (ssh), destinationFolder);

				// The repository-local git identity is always set to the account's name and email,
				// whatever the global values are.
				InitLocalGitUserInfo (dist);

				// The remote is renamed only when the clone produced a .git directory and at least
				// one remote.
				if (destinationFolder.AddFile (".git").DoesDirectoryExist () && dist.Remotes.Count > 0) {
					var firstRemote = dist.Remotes.First ();

					dist.RemoveRemote (firstRemote.Key);
					dist.AddRemote (firstRemote.Value.ToString (), DraneMexConstants.MadCapCentralRemoteName);
				}

				// The result comes from the provider's Failed flag, not from an exception. The
				// provider is disposed when the using block ends.
				return !prov.Failed;
			}
		}

		public BindProjectStatus BindProject (IResponder responder, CatapultProject project, IWin32Window window)
		{
			return BindProject (responder, project, mModel, window);
		}

		public BindProjectStatus BindProject (IResponder responder, CatapultProject project, DraneMexModel cloudModel, IWin32Window ownerWindow)
		{
			// A failed or cancelled download returns an empty status, and no window is shown.
			var createProjectModel = GetBindProjectModel (ownerWindow, project);
			if (createProjectModel == null)
				return new BindProjectStatus ();

			var bindWindow = new BindProjectWindow()
			{
				Controller = this,
				Model = createProjectModel		
			};		
			bindWindow.Owner = System.Windows.Application.Current.MainWindow;
			var result = bindWindow.ShowDialog ();
			// Closing the bind window without confirming returns an empty status, so nothing is
			// bound.
			if (result == null || result == false)
				return new BindProjectStatus ();

			return BindProject (responder, project, createProjectModel);
		}

		/// <summary>
		/// Downloads the licences, with each licence's projects and permissions, for the bind
		/// dialog. Null when the download fails or is cancelled.
		/// </summary>
		public BindProjectModel GetBindProjectModel (IWin32Window ownerWindow, ISourceControlProject project)
		{
			BindProjectModel createProjectModel = null;
			using (var tpd = new ThreadProgressDialog ())
			{
				tpd.InitLocalizedStrings ();
				tpd.Text = "Downloading MadCap Central Data...";
				tpd.BackgroundJob += (arg, sender) =>
				{
					createProjectModel = DownloadBindProjectModel (project);
				};

				// A cancelled or failed download returns null rather than a partial model.
				if (tpd.Run (ownerWindow) != DialogResult.OK)
					return null;
			}

			return createProjectModel;
		}

		public Task<BindProjectModel> GetBindProjectModelAsync (ISourceControlProject project)
		{
			// Runs the same blocking download on a thread-pool thread, without a progress dialog.
			return Task.Run (() => DownloadBindProjectModel (project));
		}

		BindProjectModel DownloadBindProjectModel (ISourceControlProject project)
		{
			ConcurrentDictionary<int, List<ProjectSimplifiedModel>> projectCache = new ConcurrentDictionary<int, List<ProjectSimplifiedModel>> ();
			ConcurrentDictionary<int, List<PermissionModel>> licensePermissionCache = new ConcurrentDictionary<int, List<PermissionModel>>();
			List<LicenseSimpleModel> licenses = null;	
			// Blocks on the async licence lookup. Callers run this from a progress job or
			// Task.Run, never directly on the UI thread.
			var t = GetUserLicenses (false);
			t.Wait ();

			licenses = t.Result;

			// Permissions and projects are prefetched for every activated licence so the
			// bind window can switch licences without further server calls. A null list, checked
			// again below, prefetches nothing.
			foreach (var lic in licenses ?? new List<LicenseSimpleModel> ())
			{
				var t3 = GetUserPermissionsForLicense(lic.Id);
				t3.Wait();
				var licPerm = t3.Result;

				if(licPerm != null)
					licensePermissionCache.TryAdd (lic.Id, licPerm);

				var t2 = GetProjectsSimplified (lic.Id);
				t2.Wait ();
				var projects = t2.Result;

				if (projects != null)
					projectCache.TryAdd (lic.Id, projects);
					
			}

			// An existing project defaults to binding it under its file name. Without a project,
			// the model defaults to cloning from the server as "New Project", and creating a new
			// project is not allowed.
			var createProjectModel = new BindProjectModel
			{
				AllowCreateNewProject = (project != null),
				BindType = (project != null) ? BindProjectType.BindExisting : BindProjectType.CloneFromServer,
				ProjectName = (project != null) ? project.SourceUrl.GetFileName () : "New Project",
				ProjectDescription = string.Empty,
				ProjectCache = projectCache,
				LicensePermissionCache = licensePermissionCache,
				FirstCommitId = (project?.SourceControlProvider as IDistributedProvider)?.FirstCommitId,
				SourceControlProviderType = project?.SourceControlProviderType,
				SourceControlDatabase = project?.SourceControlDatabase,
				SourceControlDatabaseRoot = project?.SourceControlDatabaseRoot
			};

			if (licenses != null)
			{
				// Licences are sorted by KeyLabel so the dialog lists them in the same order that
				// SelectFirstActiveLicenseAsync picks from.
				licenses = licenses.OrderBy (l => l.KeyLabel).ToList ();
				createProjectModel.UserLicenses = new ObservableCollection<LicenseSimpleModel> (licenses);
			}

			return createProjectModel;
		}

		/// <summary>
		/// Binds the project as the dialog's model says, after checking the chosen licence's storage.
		/// </summary>
		public BindProjectStatus BindProject (IResponder responder, ISourceControlProject sourceControlProject, BindProjectModel createProjectModel)
		{
			var status = new BindProjectStatus ();
			var project = sourceControlProject as CatapultProject;
			var existingSourceControl = project?.SourceControlProvider;

			// Binding an existing project requires a CatapultProject. Otherwise an empty status is
			// returned.
			if (project == null && createProjectModel.BindType == BindProjectType.BindExisting)
				return status;

			// The storage check is made against the chosen licence with no earlier project size,
			// so the whole local project must fit in the free space.
			if(!CentralHasSufficientStorageForPush(createProjectModel.SelectedLicense.Id, null))
			{
			    status.Error = new Exception("You do not have enough storage space in MadCap Central to upload these files.");
			    return status;
			}

			using (var tpd = new ThreadProgressDialog ())
			{
				tpd.InitLocalizedStrings ();
				tpd.Text = "Binding project...";
				tpd.DelayVisibility = false;
				tpd.AbortBackgroundThreadOnCancel = true;

				// Only the BindExisting type does work here. An existing cloud-based git
				// repository is pushed to a newly created server project. Any other project gets a
				// new local repository first.
				tpd.BackgroundJob += (sender, e) => {
					var cancellationToken = new CancellationTokenSource();

					try
					{
						
						var existing = existingSourceControl as IDistributedProvider;

						if (createProjectModel.BindType == BindProjectType.BindExisting)
						{														
							if (existing != null && existingSourceControl.IsGit && existing.CloudBased)
							{
								status.WasBound = CreateProjectOnServer (responder, project, createProjectModel, existingSourceControl, cancellationToken.Token).Result;
							}
							else
							{
								status.WasBound = BindProjectToServer (responder, project, createProjectModel, existingSourceControl, cancellationToken.Token).Result;
							}
						}
					}
					catch (AggregateException ae)
					{
						// Errors raised inside the awaited tasks surface through .Result as an
						// AggregateException, and all of the inner errors are kept.
						status.Errors = ae.InnerExceptions.ToList ();
					}
					catch (Exception e2)
					{
						// With AbortBackgroundThreadOnCancel set, cancelling the dialog aborts
						// this thread. The token is cancelled so that the bind steps stop at their
						// next check.
						if (e2 is System.Threading.ThreadAbortException)
						{
							cancellationToken.Cancel();
					    }

                        status.Error = e2;
					}
				};

				var editor = Application.Shared.PrimaryMdiEditor;

				if (tpd.Run (editor?.GetParentWindow (editor)) != DialogResult.OK)
				{
					// On cancel or failure, the local online id is cleared and the selection
					// reset.
					status.WasBound = false;

					var model = mModel.SelectedProject;
					if (model != null)
						CleanupProjectModel (model.Id, project, existingSourceControl).Wait ();
					
					ClearProject ();
						
					if (project.ContentCentralId.HasValue)
						project.ContentCentralId = null;
					var rawFolder = project.SourceUrl.ToBaseUrl ().AddFolder (".git");
					var gitignoreFile = project.SourceUrl.ToBaseUrl ().AddFile (".gitignore");

					// The .git folder and .gitignore are deleted only when the project was not
					// already bound to git, so an existing git repository survives a failed bind.
					if (!project.SourceControlBound || (project.SourceControlBound && project.SourceControlProviderType != "Git"))
					{
						if (FileSystem.Shared.DoesDirectoryExist (rawFolder))
						{
							try
							{
								FileSystem.Shared.DeleteFolder (rawFolder);

							}
							catch (Exception e)
							{
								// continue
							}
						}						

						if (FileSystem.Shared.DoesFileExist (gitignoreFile))
							FileSystem.Shared.DeleteFile (gitignoreFile);						
					}
				}
			}

			return status;
		}

		/// <summary>
		/// Creates the server project and its repository, then makes a new local repository at the
		/// project root, stages and pushes it. Each failure after the server project exists deletes
		/// that project again through CleanupProjectModel before throwing. Cancellation is checked
		/// between steps and returns false without cleanup.
		/// </summary>
		private async Task<bool> BindProjectToServer (IResponder responder, CatapultProject project, BindProjectModel createProjectModel, ISourceControlProvider existingSourceControl, CancellationToken cancellation)
		{
			var keyProvider = CreateKeyProvider();

			await mClient.SaveSshKey(mModel.User.Id, LicenseController.MachineFingerprint, keyProvider.PublicKey);
			if (cancellation.IsCancellationRequested)
				return false;

			var projectModel = await mClient.CreateProject(createProjectModel.ProjectName, createProjectModel.ProjectDescription, createProjectModel.SelectedLicense.Id);
            if (cancellation.IsCancellationRequested)
                return false;

			if(projectModel == null)
				throw new CloudControllerBindException(S.Get(27, "Unable to create project on the server"),
					BindProjectErrorCodes.CloudProjectNotCreated);

			// A created project with no source control project id means the server made no
			// repository for it.
			if(projectModel.SourceControlProjectId == null)
			{
                await CleanupProjectModel(projectModel, project, existingSourceControl);
		        throw new CloudControllerBindException("Specified project-related git repository already exists, please either rename your project or re-import the existing one.", 
					BindProjectErrorCodes.CloudGitRepoNoCreated);
			}

		    var gitProject = await mClient.GetGitProject(projectModel.Id);
            if (cancellation.IsCancellationRequested)
                return false;

		    if (gitProject == null || string.IsNullOrEmpty(gitProject.SshUrlToRepo))
		    {
                await CleanupProjectModel(projectModel, project, existingSourceControl);
		        throw new CloudControllerBindException(S.Get(29, "Unable to get the git repository binding information"),
		            BindProjectErrorCodes.CloudUnableToGetRepository);
		    }

		    var distributedProvider = ComponentLoader.TryLoadComponent(
		        new Url("app:TELTATRO.SourceSafeKit.dll"),
		        "TELTATRO.SourceSafeKit.GitProvider",
		        new Type[] {typeof (IResponder)},
		        new object[] {responder}) as IDistributedProvider;
		    if (distributedProvider == null)
		    {
                await CleanupProjectModel(projectModel, project, existingSourceControl);
		        throw new CloudControllerBindException(S.Get(30, "Unable to create source control provider"),
					BindProjectErrorCodes.FailedToCreateSourceControlProvider);
		    }

            if(!(distributedProvider is ISourceControlProvider))
            {
                await CleanupProjectModel(projectModel, project, existingSourceControl);
                throw new CloudControllerBindException(S.Get(31, "Unable to create source control provider"),
					BindProjectErrorCodes.FailedToCreateSourceControlProvider);
            }

            var certProvider = distributedProvider as ICertificateProvider;
            if(certProvider == null)
            {
                await CleanupProjectModel(projectModel, project, existingSourceControl);
                throw new CloudControllerBindException(S.Get(32, "Unable to create source control provider"),
					BindProjectErrorCodes.FailedToCreateSourceControlProvider);
            }

			if (cancellation.IsCancellationRequested)
				return false;

			// The online id must be saved into the project before InitLocalRepository runs,
			// because that method reads project.ContentCentralId.Value.
			SetProjectContentCentralId(project, projectModel.Id, existingSourceControl);

			if (cancellation.IsCancellationRequested)
				return false;

			var initLocalRepoTask = InitLocalRepository (project, gitProject.SshUrlToRepo, distributedProvider, certProvider, keyProvider);
			initLocalRepoTask.Wait ();

			if (cancellation.IsCancellationRequested)
				return false;

			// After a successful push, the server is told about the commit and the master branch
			// is unprotected. The new provider is then installed as the editor's cloud provider.
			if (initLocalRepoTask.Result)
			{
				var result = await mClient.ProjectGitCommited (projectModel.Id);

				var gitProjectUpdated = await mClient.GetGitProject ((int)project.ContentCentralId.Value);
				var result2 = await mClient.UnprotectBranch (gitProjectUpdated.Id, "master");

				(distributedProvider as IController).ExecContext = new ExecContext(Application.Shared.PrimaryMdiEditor);

				Application.Shared.PrimaryMdiEditor.CloudProvider = distributedProvider;

				return true;
			} else {
				await CleanupProjectModel (projectModel, project, existingSourceControl);
				throw new CloudControllerBindException (S.Get(33, "Unable to add files to local git repository"),
					BindProjectErrorCodes.LocalStageFilesFailed);
			}
		}

		/// <summary>
		/// Mirrors BindProjectToServer, but reuses the project's existing git provider and
		/// repository. Instead of building a new local repository, it only replaces the remote and
		/// pushes.
		/// </summary>
		private async Task<bool> CreateProjectOnServer(IResponder responder, CatapultProject project, BindProjectModel createProjectModel, ISourceControlProvider existingSourceControl, CancellationToken cancellation)
		{
			var keyProvider = CreateKeyProvider();

			await mClient.SaveSshKey(mModel.User.Id, LicenseController.MachineFingerprint, keyProvider.PublicKey);
			if (cancellation.IsCancellationRequested)
				return false;

			var projectModel = await mClient.CreateProject(createProjectModel.ProjectName, createProjectModel.ProjectDescription, createProjectModel.SelectedLicense.Id);
            if (cancellation.IsCancellationRequested)
                return false;

			if (projectModel == null)
				throw new CloudControllerBindException (S.Get(34, "Unable to create project on the server"),
					BindProjectErrorCodes.CloudProjectNotCreated);

			if (projectModel.SourceControlProjectId == null)
			{
                await CleanupProjectModel(projectModel, project, existingSourceControl);
				throw new CloudControllerBindException (S.Get(35, "Unable to create git repository on the server"),
					BindProjectErrorCodes.CloudGitRepoNoCreated);
			}

            var gitProject = await mClient.GetGitProject(projectModel.Id);
            if (cancellation.IsCancellationRequested)
                return false;

		    if (gitProject == null || string.IsNullOrEmpty(gitProject.SshUrlToRepo))
		    {
                await CleanupProjectModel(projectModel, project, existingSourceControl);
		        throw new CloudControllerBindException(S.Get(36, "Unable to get the git repository binding information"),
		            BindProjectErrorCodes.CloudUnableToGetRepository);
		    }

            // Here the project's own provider is required. No component is loaded.
            var distributedProvider = existingSourceControl as IDistributedProvider;
			if (distributedProvider == null)
			{
                await CleanupProjectModel(projectModel, project, existingSourceControl);
				throw new CloudControllerBindException (S.Get(37, "Unable to create source control provider"),
					BindProjectErrorCodes.FailedToCreateSourceControlProvider);
			}

			var certProvider = distributedProvider as ICertificateProvider;
			if (certProvider == null)
			{
                await CleanupProjectModel(projectModel, project, existingSourceControl);
				throw new CloudControllerBindException (S.Get(38, "Unable to create source control provider"),
					BindProjectErrorCodes.FailedToCreateSourceControlProvider);
			}

            if (cancellation.IsCancellationRequested)
                return false;

            SetProjectContentCentralId(project, projectModel.Id, existingSourceControl);

			var pushedLocalRepo = PushLocalRepoToServer (gitProject.SshUrlToRepo, distributedProvider, certProvider, keyProvider);

			if (cancellation.IsCancellationRequested)
				return false;

			// PushLocalRepoToServer returns true whenever it returns, so the cleanup branch runs
			// only if the method is changed to report failure.
			if (pushedLocalRepo)
			{
				var result = await mClient.ProjectGitCommited (projectModel.Id);

				var gitProjectUpdated = await mClient.GetGitProject ((int)project.ContentCentralId.Value);
				var result2 = await mClient.UnprotectBranch(gitProjectUpdated.Id, "master");

				return true;
			} else {
				await CleanupProjectModel (projectModel, project, existingSourceControl);
				throw new CloudControllerBindException (S.Get(39, "Unable to add files to local git repository"),
					BindProjectErrorCodes.LocalStageFilesFailed);
			}
		}

		public async Task<bool> SyncProjectTargets(int projectId)
		{
		    return await mClient.SyncProjectTargets(projectId);
		}

		public async Task Refresh()
		{
			// The selected id is read before the caches are reset and lookups rerun, so the same
			// project is looked up again afterwards.
			var selectedProjectId = mModel?.SelectedProject?.Id;

			IntializeCaches ();

			await AfterLoginLookups();

			if (selectedProjectId.HasValue)
				await LookupProject (selectedProjectId.Value);
		}

		public async Task RefreshProjectInfo ()
		{
			var projectId = mModel?.SelectedProject?.Id;

			if (projectId.HasValue)
				await LookupProject (projectId.Value);
		}

		/// <summary>
		/// Order matters: the user must be loaded first, because permissions are fetched by user id
		/// and the licence choice needs a user. Without a user, neither runs.
		/// </summary>
		public async Task AfterLoginLookups()
		{
			if (mModel == null)
				return;

			var user = await GetCurrentUser();
			if (user != null)
			{
				await GetUserPermissions (user.Id);
				await SelectFirstActiveLicenseAsync ();
			}
		}
		
		public async Task<UserModel> GetCurrentUser()
		{
			var user = await mClient.GetCurrentUser();

			if (user != null)
			{
                // The avatar's Url is set to the client's API path, and the user keeps a reference
                // to the client.
                if(user.Avatar != null)
                    user.Avatar.Url = mClient.ApiPath;

				user.Client = mClient;
			}

			// The model's user is overwritten even with null, which makes IsLoggedIn false.
			mModel.User = user;

			return user;
		}

		public void CleanUp()
		{
			mModel.CleanUp();
			mClient.Logout();
			// A fresh empty cache replaces the permission map, so nothing from the old session
			// remains.
			IntializeCaches();
		}

		public void ClearProject()
		{
			mModel.SelectedProject = null;
			mModel.SelectedProjectInfo = null;
			mModel.SelectedLicense = null;
		}

		/// <summary>
		/// Binds an open project to git and pushes it to the central remote. Idle events and file
		/// scans are suspended for the whole operation and restored in finally, even when a step
		/// throws.
		/// </summary>
		internal async Task BindRepoToProjectAsync(CatapultMdiEditor editor, ISourceControlProject sourceControlProject)
		{
			var project = (CatapultProject)sourceControlProject;

			editor.DisableIdleEvents++;

			project.PauseScans();

			try
			{
				// A new GUID becomes both the provider key and, when the project has no provider
				// yet, the project's guid.
				var key = Guid.NewGuid().ToString();

				var gitFolder = project.RootUrl.AddFile(".git");
				var currentUrl = project.RootUrl.Clone();			
				var excludedFiles = new UrlList();
				string name = "Madcap Central";

				// Output, user, analyzer, backup, report and cache folders are excluded from
				// source control.
				excludedFiles.Add(project.OutputFolder.ToFolder().ToUrl());
				excludedFiles.Add(project.UsersFolder.ToUrl());
				excludedFiles.Add(project.AnalyzerFolder.ToUrl());
				excludedFiles.Add(project.BackupsFolder.ToUrl());
				excludedFiles.Add(project.ArchivedReportsFolder.ToUrl());
				excludedFiles.Add(project.SourceControlLocalCacheFolder.ToUrl());
				excludedFiles.Add(project.FileSyncCacheFolder.ToUrl());

				var provider = Application.Shared.TryLoadSourceControlProvider(key, gitFolder, currentUrl, project.RootUrl, name, null, true);
				provider.LocalCacheFolder = project.SourceControlLocalCacheFolder;
				provider.ExcludeFolders = excludedFiles;

				if (editor.CloudProvider == null)
					editor.CloudProvider = provider as IDistributedProvider;

				// A project without a provider adopts the new one and is marked bound. If the
				// editor already had a different provider, the editor is pointed back at the
				// project's provider and the new provider's file events are forwarded to the
				// editor.
				if (editor.SourceControlProvider == null)
				{
					editor.SourceControlProvider = provider;
					project.SourceControlProvider = provider;
					project.SourceControlProviderType = name;
					project.ProjectGuid = key;
					project.SourceControlBound = true;
				}

				if (editor.SourceControlProvider != provider)
				{
					editor.SourceControlProvider = project.SourceControlProvider;
					provider.FileSetEvent += new FileSetEventHandler(editor.OnFileSetEvent1);
				}

				provider.KeepCheckedOutAction = KeepCheckedOutActionType.KeepCheckedOut;

				editor.Save();
				provider.RefreshWatch((Url)project.SourceUrl.ToNormalizedPlainPath());

				var sourceUrls = new UrlList();
				sourceUrls.Add(project.SourceUrl.ToUrl());
				sourceUrls.Add(project.RootUrl.AddFile(".gitignore").ToUrl());

				// Only the project file and .gitignore are checked in here.
				provider.CheckIn(sourceUrls, string.Format(S.Get(40, "Bound project {0}"), project.SourceUrl.Name));

				var distribProv = provider as IDistributedProvider;
			    var certProv = provider as ICertificateProvider;

			    if (distribProv != null && certProv != null)
			    {
			        var keyProvider = this.CreateKeyProvider();

			        // Key files already set on the provider are kept. Only the missing ones come
			        // from the generated pair.
			        if (certProv.PublicKeyFile == null)
			            certProv.PublicKeyFile = keyProvider.PublicKeyPath;

			        if (certProv.PrivateKeyFile == null)
			            certProv.PrivateKeyFile = keyProvider.PrivateKeyPath;

			        this.SavePassword(provider.WorkingFolder, distribProv.Remotes[DraneMexConstants.MadCapCentralRemoteName],
			            certProv.PublicKeyFile, certProv.PrivateKeyFile);

			        distribProv.Push(DraneMexConstants.MadCapCentralRemoteName);

			        // Reads project.ContentCentralId.Value, so the project must already carry its
			        // online id before this step.
			        var gitProject = await this.mClient.GetGitProject ((int)project.ContentCentralId.Value);
			        var result2 = await this.mClient.UnprotectBranch(gitProject.Id, "master");
			    }

				editor.AttachToSourceControl (project, false);
				editor.AttachToRfs ();

				editor.OnMainThreadFileSetEvent (new FileSetEventArgs(FileSetAction.SourceControlBind, project.RootUrl));

				if (distribProv != null)
				    distribProv.PushEvent += editor.OnSourceControlPushHandler;
			}
			finally
			{
				editor.DisableIdleEvents--;
				project.ResumeScans();
			}
		}

		/// <summary>
		/// When a provider is present, the project file is checked out first so the change can be
		/// saved under source control. Null clears the link.
		/// </summary>
		void SetProjectContentCentralId(CatapultProject project, long? contentCentralId, ISourceControlProvider sourceProvider)
		{
			if (project == null)
				return;
            
			if(sourceProvider != null)
			    sourceProvider.CheckOut(project.SourceUrl.ToUrlList(), false, false, ExecContext);

			project.ContentCentralId = contentCentralId;
			project.Save();
		}

		/// <summary>
		/// This overload also deletes the server project. The int? overload below only clears the
		/// local id and leaves any server project in place.
		/// </summary>
		private async Task CleanupProjectModel(ProjectModel projectModel, CatapultProject project, ISourceControlProvider sourceProvider)
		{
            SetProjectContentCentralId(project, null, sourceProvider);
            var deleteResult = await mClient.DeleteProject (projectModel.Id);

		}

        private async Task CleanupProjectModel(int? projectId, CatapultProject project, ISourceControlProvider sourceProvider)
        {
            SetProjectContentCentralId(project, null, sourceProvider);
        }

        /// <summary>
        /// The key pair is named by the user name's hash code, or by null when there is no user. If
        /// either key file is missing, the remaining one is deleted and both are regenerated. A
        /// failed generation throws a bind exception.
        /// </summary>
        private RsaKeyProvider CreateKeyProvider()
        {
            string userName = GetUserName();
            var keyProvider = new RsaKeyProvider(!string.IsNullOrEmpty(userName) ? userName.GetHashCode().ToString() : null);
            if (!keyProvider.PublicKeyPath.DoesFileExist() || !keyProvider.PrivateKeyPath.DoesFileExist())
            {
                if(keyProvider.PublicKeyPath.DoesFileExist())
                    FileSystem.Shared.TryDeleteFile(keyProvider.PublicKeyPath);

                if (keyProvider.PrivateKeyPath.DoesFileExist())
                    FileSystem.Shared.TryDeleteFile(keyProvider.PrivateKeyPath);

                if(!keyProvider.GenerateKeys())
                throw new CloudControllerBindException(S.Get(41, "Unable to generate ssh keys"),
                    BindProjectErrorCodes.SshKeysNotGenerated);
            }

            return keyProvider;
        }

        private void InitGlobalGitUserInfoIfNotPresent(IDistributedProvider disp)
        {
            // Despite their names, nameSet and emailSet are true when the global value is empty.
            // The accessors are invoked by reflection on the provider.
            var nameSet = string.IsNullOrEmpty(disp.ReflectInOutOnInstance<IDistributedProvider, string>("get_GlobalName"));
            var emailSet = string.IsNullOrEmpty(disp.ReflectInOutOnInstance<IDistributedProvider, string>("get_GlobalEmail"));

            if (nameSet && emailSet)
            {
                disp.ReflectInOnInstance<IDistributedProvider>("set_GlobalName", string.Format("{0} {1}", mModel.User.FirstName, mModel.User.LastName));
                disp.ReflectInOnInstance<IDistributedProvider>("set_GlobalEmail", string.Format("{0}", mModel.User.Email));
            }
        }

        private void InitLocalGitUserInfo(IDistributedProvider disp)
        {
            disp.ReflectInOnInstance<IDistributedProvider>("set_LocalName", string.Format("{0} {1}", mModel.User.FirstName, mModel.User.LastName));
            disp.ReflectInOnInstance<IDistributedProvider>("set_LocalEmail", string.Format("{0}", mModel.User.Email));
        }

        private async Task<bool> InitLocalRepository(CatapultProject project, string sshRepo, IDistributedProvider distributedProvider, ICertificateProvider certProvider, RsaKeyProvider keyProvider)
        {
            certProvider.PublicKeyFile = keyProvider.PublicKeyPath;
            certProvider.PrivateKeyFile = keyProvider.PrivateKeyPath;

            InitGlobalGitUserInfoIfNotPresent(distributedProvider);

            distributedProvider.CloudBased = true;
            distributedProvider.InitLocal(project.RootUrl);

            InitLocalGitUserInfo(distributedProvider);

            // The staged set is the project file, the content and project data folders,
            // .gitignore, and every collected content and project file.
            var contentFiles = project.CollectContentFiles("*.*");
            var projectFiles = project.CollectProjectFiles("*.*");

            UrlList toStage = new UrlList();
            toStage.Add(project.SourceUrl.ToUrl());
            toStage.Add(project.ContentFolder.ToUrl());
            toStage.Add(project.ProjectDataFolder.ToUrl());
            toStage.Add(project.RootUrl.AddFile(".gitignore").ToUrl());
            toStage.AddRange(contentFiles);
            toStage.AddRange(projectFiles);

            var staged = distributedProvider.StageFiles(toStage, S.Get(42, "Initial commit by Flare"));
            if (staged)
            {
                // Any existing central remote is removed before being re-added with the new SSH
                // address, so a stale address is never kept.
                distributedProvider.RemoveRemote(DraneMexConstants.MadCapCentralRemoteName);
                distributedProvider.AddRemote(sshRepo, DraneMexConstants.MadCapCentralRemoteName);
                SavePassword(((ISourceControlProvider)distributedProvider).WorkingFolder, distributedProvider.Remotes[DraneMexConstants.MadCapCentralRemoteName], certProvider.PublicKeyFile, certProvider.PrivateKeyFile);
                distributedProvider.Push(DraneMexConstants.MadCapCentralRemoteName);

                var gitProject = await this.mClient.GetGitProject ((int)project.ContentCentralId.Value);
                var result2 = await this.mClient.UnprotectBranch (gitProject.Id, "master");
            }

            return staged;
        }

		/// <summary>
		/// Returns false when the dialog is cancelled or when used minus this project's stored size
		/// plus the local size exceeds the maximum. For example, used 800, previous 100, local 250
		/// and max 1000 gives 950, which fits. Without licence storage info, used and max stay 0,
		/// so the check passes only when the local size is no larger than the project's previous
		/// size.
		/// </summary>
		private bool CentralHasSufficientStorageForPush(int licenseId, int? projectId)
		{
			var projectSize = 0L;
			var usedCloudStorage = 0L;
			var maxCloudStorage = 0L;
			var previousStorageByProject = 0L;
			var editor = Application.Shared.Editors[0] as CatapultMdiEditor;

			var project = editor?.Project;

			using (var tpd = new ThreadProgressDialog())
			{
				tpd.InitLocalizedStrings();
				tpd.Text = "Checking available cloud storage...";
				tpd.DelayVisibility = false;
				tpd.AbortBackgroundThreadOnCancel = true;

				tpd.BackgroundJob += (sender, e) =>
				{
					// The local size counts the project file plus every collected content and
					// project file.
					projectSize = project.SourceUrl.GetByteSize();

					foreach (var url in project.CollectContentFiles("*.*"))
						projectSize += url.GetByteSize();

					foreach (var url in project.CollectProjectFiles("*.*"))
						projectSize += url.GetByteSize();

					if (projectId != null)
					{
						var t = GetStorageInfoForProject(licenseId, (int)projectId);
						t.Wait();

						var result = t.Result;
						if(result != null)
							previousStorageByProject = result.Size;
					}

					var t2 = GetStorageInfoForLicense(licenseId);
					t2.Wait();

					var result2 = t2.Result;
					if (result2 != null)
					{
						maxCloudStorage = result2.MaxStorageSpace;
						usedCloudStorage = result2.UsedStorageSpace;
					}
				};


				if (tpd.Run(editor?.GetParentWindow (editor)) != DialogResult.OK)
				    return false;

				if (usedCloudStorage - previousStorageByProject + projectSize > maxCloudStorage)
					return false;
			}

			return true;
		}

		private bool PushLocalRepoToServer(string sshRepo, IDistributedProvider distributedProvider, ICertificateProvider certProvider, RsaKeyProvider keyProvider)
		{
			// Key files already set on the provider take precedence. Only the unset ones are
			// filled from the generated pair.
			if (certProvider.PublicKeyFile == null)
				certProvider.PublicKeyFile = keyProvider.PublicKeyPath;

			if (certProvider.PrivateKeyFile == null)
				certProvider.PrivateKeyFile = keyProvider.PrivateKeyPath;

			distributedProvider.RemoveRemote(DraneMexConstants.MadCapCentralRemoteName);
			distributedProvider.AddRemote(sshRepo, DraneMexConstants.MadCapCentralRemoteName);
			SavePassword(((ISourceControlProvider)distributedProvider).WorkingFolder, distributedProvider.Remotes[DraneMexConstants.MadCapCentralRemoteName], certProvider.PublicKeyFile, certProvider.PrivateKeyFile);
			distributedProvider.Push(DraneMexConstants.MadCapCentralRemoteName);

			return true;
		}

		private string GetUserName()
		{
			if (mModel == null || mModel.User == null)
				return null;

			return mModel.User.UserName;
		}

		public System.Windows.Controls.ContextMenu CreateContextMenu(IResponder responder)
		{
			return Command.NewContextMenuStrip(responder).NewContextMenu();
		}

		private void IntializeCaches()
		{
			mPermissionsMap = new ConcurrentDictionary<int, PermissionCategoryModel>();
		}

		/// <summary>
		/// The credential store is named by the hash code of the normalized working folder. It
		/// records the remote address against the working folder path and the private and public
		/// key paths, then saves.
		/// </summary>
		private void SavePassword(IUrl working, IUrl remote, IUrl pub, IUrl priv) {
			var c = working.ToNormalizedPlainPath ().ToUrl ();
			var p = new PasswordSafe (c.GetHashCode().ToString (), null);
			p.AddCredential (remote.NormalizedPlainPath, c.ToFileSystemPath (), priv.ToFileSystemPath (), pub.ToFileSystemPath ());
			p.Save ();
		}

		/// <summary>
		/// The result is false when the service refuses, when the call throws, or when no account
		/// can be loaded after a successful login. Each of these cases shows its own message.
		/// </summary>
		public async Task<bool> Login(string username, string password, IUserAssistant ua)
		{
			var loginStatus = new Tuple<bool, string>(false, null);
			var status = false;
			Exception error = null;

			try
			{
			    // If this call throws, loginStatus keeps its initial false value, so the error
			    // branch below receives the exception.
			    loginStatus = await mClient.Login(username, password);
			    status = loginStatus.Item1;
			}
			catch (Exception e)
			{
				error = e;
			}

			if(loginStatus != null && loginStatus.Item1)
		    {
				await AfterLoginLookups ();
				if (mModel.User == null)
				{
					status = false;
					ua.ConfirmOK("Unable to login to the server. There was a problem getting your account.");
				}
            }
		    else
		    {
				var msg = loginStatus?.Item2;
                DisplayLoginError(msg, error, ua);
            }

			return status;
		}

		/// <summary>
		/// Offers one login provider per configured server. Cancelling or picking no provider
		/// returns false without any message.
		/// </summary>
		private bool Login(IWin32Window window)
		{
			List<ILoginProvider> providers = new List<ILoginProvider>();

			foreach (ServerLocation s in DraneMexModel.Servers)
			{
				providers.Add(new DraneMexLoginProvider(new Url(s.ApiPath)));
			}

			ILoginProvider loginProvider = null;
			using (var loginDlg = new LoginDialog())
			{
				loginDlg.LoginProviders = providers;
				loginDlg.RequireDomain = false;
				loginDlg.PersistCredentials = false;
				loginDlg.RegistryFolder = DraneMexConstants.RegistryFolder;

				if (loginDlg.Run(window) == DialogResult.Cancel)
					return false;

				loginProvider = loginDlg.LoginProvider;
			}

			if (loginProvider == null)
				return false;

			var loginStatus = new Tuple<bool, string>(false, null);
			Exception error = null;

			using (var tpd = new ThreadProgressDialog())
			{
				tpd.InitLocalizedStrings();
				tpd.Text = S.Get(20, "Logging In");
				tpd.AbortBackgroundThreadOnCancel = true;

				tpd.BackgroundJob += (arg, sender) =>
				{
					try
					{
						// Choosing a different server than the current client's logs out and
						// re-initialises the client from the matching configured server before
						// logging in.
						if (!HostPath.Equals(loginProvider.ServerUrl))
						{
							LogoutAsync();
							var server = DraneMexModel.Servers.FirstOrDefault(s => s.ApiPath == loginProvider.ServerUrl.ToString());
							Initialize(server);
						}

						loginStatus = Login(loginProvider.User, loginProvider.Password).Result;

                        if (loginStatus.Item1)
				        {
					        AfterLoginLookups().Wait();
				        }
					}
					catch (Exception e)
					{
						error = e;
					}
				};

				tpd.Run(window);
			}

			// A failed or cancelled login always shows an error: a service message, or the
			// exception from the background job.
			if (!loginStatus.Item1)
			{
                var ua = new UserAssistent();
                DisplayLoginError(loginStatus.Item2, error, ua);
			}

			return loginStatus.Item1;
		}

	    /// <summary>
	    /// The licence phrase is checked before "password", so a licence message wins when both
	    /// match. Other non-empty service messages show nothing, and so does an empty message with
	    /// no exception.
	    /// </summary>
	    private void DisplayLoginError(string errorMessage, Exception error, IUserAssistant ua)
	    {
		    if (string.IsNullOrEmpty(errorMessage))
		    {
				if (error != null)
				{
				    ua.ConfirmOK("Unable to login to server. Please check your internet connection and try again.");
				}
		    } else {
		        if (errorMessage.ContainsIgnoreCase("The user does not have active license"))
		        {
		            ua.ConfirmOK(
		                "Your MadCap Central license has expired.\n\nPlease contact Sales at +1-555-010-0100, Option 1 or email: sales@vendor.example.");
		        }
		        else if (errorMessage.ContainsIgnoreCase("password"))
		        {
		            ua.ConfirmOK(
		                "Unable to login to server. Please check that your username and password are correct before trying again.");
		        }
		    }

	    }

        public void Dispose()
		{
		}
	}
}

// Stand-in for the host's cloud kit (TELTATRO.CloudKit): the client of the online service, which
// here works on the replacement's folder (DraneMexStore), and the models the panes share.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Domain;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.Models.Common;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Permissions;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudApiKit.Models.SourceControl;
using TELTATRO.CoreKit;
using TELTATRO.Kits;

namespace TELTATRO.CloudKit
{
	public enum LicenseActivationType { Inactive, Active, Activated = Active }

	public class SessionToken
	{
		public string AccessToken { get; set; }
	}

	public class RefreshTokenHandler
	{
		public SessionToken SessionToken { get; set; }
	}

	/// <summary>
	/// The online service's client. The replacement is the only server on this machine: every client
	/// works on the store that DRANEMEX_STORE names, whatever address it is given, and shares that
	/// store's one session, as a browser's cookies are one.
	/// </summary>
	public class DraneMexClient
	{
		const int PageSize = 5;
		static readonly ConcurrentDictionary<string, RefreshTokenHandler> sessions = new ConcurrentDictionary<string, RefreshTokenHandler>();
		readonly DraneMexStore store = new DraneMexStore(CloudApiKit.Helpers.DraneMexConstants.StoreFolder);

		public DraneMexClient(string apiPath, string clientId)
		{
		}

		public string ApiPath => store.Folder;

		public RefreshTokenHandler RefreshTokenHandler => sessions.GetOrAdd(store.Folder, _ => new RefreshTokenHandler());

		Task<T> Read<T>(Func<StoreState, StoreUser, T> read)
		{
			return Task.Run(() => store.Update(s =>
			{
				var user = s.SessionToken != null && s.SessionToken == RefreshTokenHandler.SessionToken?.AccessToken
					? s.Users.FirstOrDefault(u => u.Id == s.SessionUserId) : null;
				return read(s, user);
			}));
		}

		public Task<Tuple<bool, string>> Login(string userName, string password)
		{
			return Read((s, _) =>
			{
				var user = s.Users.FirstOrDefault(u => u.UserName == userName && u.Password == password);
				if (user == null)
					return Tuple.Create(false, "Invalid user name or password.");
				if (!s.Seats.Any(seat => seat.UserId == user.Id && seat.Activated))
					return Tuple.Create(false, "The user does not have active license");
				s.SessionToken = Guid.NewGuid().ToString("N");
				s.SessionUserId = user.Id;
				RefreshTokenHandler.SessionToken = new SessionToken { AccessToken = s.SessionToken };
				return Tuple.Create(true, (string)null);
			});
		}

		/// <summary>Takes a session the sign-in page handed out.</summary>
		public void TakeSession(CloudAuthSession session)
		{
			RefreshTokenHandler.SessionToken = new SessionToken { AccessToken = session?.AccessToken };
		}

		public Task<bool> Authorize() => Read((s, user) => user != null);

		public void Logout()
		{
			store.Update(s => s.SessionToken = s.SessionUserId = null);
			RefreshTokenHandler.SessionToken = null;
		}

		public Task<UserModel> GetCurrentUser()
		{
			return Read((s, user) => user == null ? null : new UserModel
			{
				Id = user.Id, UserName = user.UserName, FirstName = user.FirstName, LastName = user.LastName, Email = user.Email,
				Avatar = user.AvatarFile == null ? null : new AvatarModel { StorageId = Path.GetFileNameWithoutExtension(user.AvatarFile), Extension = Path.GetExtension(user.AvatarFile) },
				LicenseRoles = s.Seats.Where(seat => seat.UserId == user.Id).ToDictionary(seat => seat.LicenseId,
					seat => seat.Roles.Select(r => (CentralRoleType)Enum.Parse(typeof(CentralRoleType), r)).ToList()),
			});
		}

		public Task<List<LicenseSimpleModel>> GetLicensesCurrentUserSimple()
		{
			return Read((s, user) => user == null ? null : s.Seats.Where(seat => seat.UserId == user.Id)
				.Select(seat => new LicenseSimpleModel
				{
					Id = seat.LicenseId,
					KeyLabel = s.Licenses.First(l => l.Id == seat.LicenseId).KeyLabel,
					LicenseActivationStatus = seat.Activated ? LicenseActivationType.Activated : LicenseActivationType.Inactive,
				}).ToList());
		}

		public Task<List<LicenseSimpleModel>> GetLicensesCurrentUser() => GetLicensesCurrentUserSimple();

		static T Simplify<T>(StoreProject p, StoreUser user) where T : ProjectSimplifiedModel, new()
		{
			return new T { Id = p.Id, Name = p.Name, UserHasAccess = user != null && p.Members.Contains(user.Id) };
		}

		public Task<CloudList<ProjectSimplifiedWithTeamAndUserModel>> GetProjectByUser(string userId, int licenseId, string nextPageLink)
		{
			return Read((s, user) =>
			{
				if (user == null)
					return null;
				var page = string.IsNullOrEmpty(nextPageLink) ? 0 : int.Parse(nextPageLink);
				var projects = s.Projects.Where(p => p.LicenseId == licenseId && p.Members.Contains(userId)).OrderBy(p => p.Id).ToList();
				return new CloudList<ProjectSimplifiedWithTeamAndUserModel>
				{
					Items = projects.Skip(page * PageSize).Take(PageSize).Select(p => Simplify<ProjectSimplifiedWithTeamAndUserModel>(p, user)).ToList(),
					NextPageLink = (page + 1) * PageSize < projects.Count ? (page + 1).ToString() : null,
				};
			});
		}

		public Task<List<ProjectSimplifiedModel>> GetProjectsSimplified(int licenseId)
		{
			return Read((s, user) => user == null ? null : s.Projects.Where(p => p.LicenseId == licenseId).Select(p => Simplify<ProjectSimplifiedModel>(p, user)).ToList());
		}

		Task<T> ReadProject<T>(int projectId, Func<StoreState, StoreProject, T> read) where T : class
		{
			return Read((s, user) =>
			{
				var project = s.Projects.FirstOrDefault(p => p.Id == projectId);
				return user == null || project == null ? null : read(s, project);
			});
		}

		public Task<ProjectDashboardModel> GetProjectDashboard(int projectId)
		{
			return ReadProject(projectId, (s, p) => new ProjectDashboardModel
			{
				Id = p.Id, Name = p.Name, LicenseId = p.LicenseId, Status = p.Status,
				ProjectUsers = p.Members.Select(m => new ProjectUserModel { UserId = m }).ToList(),
			});
		}

		public Task<ProjectInfoModel> GetProjectInfo(int projectId)
		{
			return ReadProject(projectId, (s, p) => new ProjectInfoModel { CreatedOn = p.CreatedOn, UpdatedOn = p.UpdatedOn });
		}

		public Task<List<ProjectUserModel>> GetProjectUsers(int projectId)
		{
			return ReadProject(projectId, (s, p) => p.Members.Select(m => new ProjectUserModel { UserId = m }).ToList());
		}

		public Task<List<PermissionCategoryModel>> GetUserPermissionCategories(string userId)
		{
			return Read((s, user) => user == null ? null : s.Claims.GroupBy(c => c.CategoryId).Select(g => new PermissionCategoryModel
			{
				Id = g.Key, Name = g.First().CategoryName, Claims = g.Select(c => new ClaimModel { Id = c.Id, Name = c.Name }).ToList(),
			}).ToList());
		}

		Task<List<PermissionModel>> GetPermissions(string userId, Func<StoreGrant, bool> where)
		{
			return Read((s, user) => user == null ? null : s.Grants.Where(g => g.UserId == userId && where(g))
				.Select(g => new PermissionModel { ClaimId = g.ClaimId, CategoryId = s.Claims.First(c => c.Id == g.ClaimId).CategoryId }).ToList());
		}

		public Task<List<PermissionModel>> GetUserPermissionsForLicense(string userId, int licenseId) => GetPermissions(userId, g => g.LicenseId == licenseId && g.ProjectId == null);

		public Task<List<PermissionModel>> GetUserPermissionsForProject(string userId, int projectId) => GetPermissions(userId, g => g.ProjectId == projectId);

		public async Task<ProjectModel> CreateProject(string name, string description, int licenseId)
		{
			var user = await GetCurrentUser();
			if (user == null)
				return null;
			var project = await Task.Run(() => store.CreateProject(name, description, licenseId, new[] { user.Id }));
			return new ProjectModel { Id = project.Id, SourceControlProjectId = project.SourceControlProjectId };
		}

		public Task<bool> DeleteProject(int projectId)
		{
			return Read((s, user) =>
			{
				var project = s.Projects.FirstOrDefault(p => p.Id == projectId);
				if (user == null || project == null)
					return false;
				s.Projects.Remove(project);
				if (project.Repository != null)
					FileSystem.Shared.TryDeleteFolder(new Url(project.Repository));
				return true;
			});
		}

		public Task<GitProjectModel> GetGitProject(int projectId)
		{
			return ReadProject(projectId, (s, p) => p.Repository == null ? null : new GitProjectModel { Id = p.SourceControlProjectId.Value, SshUrlToRepo = p.Repository });
		}

		public Task<CommitResponseModel> GetCommit(int projectId, string commitId)
		{
			return ReadProject(projectId, (s, p) => new CommitResponseModel
			{
				Commit = p.Repository != null && GitCommand.Run(p.Repository, "cat-file", "-e", commitId + "^{commit}") != null ? new CommitModel { Id = commitId } : null,
			});
		}

		public Task<bool> SaveSshKey(string userId, string fingerprint, string publicKey)
		{
			return Read((s, user) =>
			{
				if (user == null || publicKey == null)
					return false;
				s.SshKeys.RemoveAll(k => k.UserId == userId && k.Fingerprint == fingerprint);
				s.SshKeys.Add(new StoreSshKey { UserId = userId, Fingerprint = fingerprint, Key = publicKey });
				return true;
			});
		}

		public Task<bool> ProjectGitCommited(int projectId)
		{
			return Read((s, user) =>
			{
				var project = s.Projects.FirstOrDefault(p => p.Id == projectId);
				if (user == null || project == null)
					return false;
				project.UpdatedOn = DateTime.UtcNow;
				return true;
			});
		}

		public Task<bool> UnprotectBranch(int gitProjectId, string branch) => Read((s, user) => user != null && s.Projects.Any(p => p.SourceControlProjectId == gitProjectId));

		public Task<bool> SyncProjectTargets(int projectId) => Read((s, user) => user != null && s.Projects.Any(p => p.Id == projectId));

		public Task<List<ProjectTreeModel>> GetProjectTree(int projectId)
		{
			return ReadProject(projectId, (s, p) => (p.Repository == null ? "" : GitCommand.Run(p.Repository, "ls-tree", "-r", "--name-only", "master") ?? "")
				.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(n => new ProjectTreeModel { Name = n }).ToList());
		}

		public Task<Stream> GetProjectPathContent(int projectId, string path)
		{
			return ReadProject<Stream>(projectId, (s, p) =>
			{
				var content = GitCommand.Run(p.Repository, "show", "master:" + path);
				return content == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(content));
			});
		}

		public Task<StorageInfoModel> GetStorageInfoForLicense(int licenseId)
		{
			return Read((s, user) =>
			{
				var license = s.Licenses.FirstOrDefault(l => l.Id == licenseId);
				return user == null || license == null ? null : new StorageInfoModel
				{
					MaxStorageSpace = license.StorageLimit,
					UsedStorageSpace = s.Projects.Where(p => p.LicenseId == licenseId).Sum(p => DraneMexStore.RepositorySize(p.Repository)),
				};
			});
		}

		public Task<StorageInfoItemModel> GetStorageInfoForProject(int licenseId, int projectId)
		{
			return ReadProject(projectId, (s, p) => new StorageInfoItemModel { Size = DraneMexStore.RepositorySize(p.Repository) });
		}
	}

	/// <summary>The claim names a user holds, read from a permission list through the category map.</summary>
	public class UserPermissions
	{
		readonly HashSet<string> claims = new HashSet<string>();

		public void InitializeSet(List<PermissionModel> permissions, ConcurrentDictionary<int, PermissionCategoryModel> categories)
		{
			claims.Clear();
			foreach (var permission in permissions ?? new List<PermissionModel>())
				if (categories != null && categories.TryGetValue(permission.CategoryId, out var category))
					claims.UnionWith(category.Claims.Where(c => c.Id == permission.ClaimId).Select(c => c.Name));
		}

		public bool ContainsPermission(string claim) => claims.Contains(claim);
	}

	/// <summary>The server list: one server, the replacement's folder that DRANEMEX_STORE names.</summary>
	public class ServerLocation
	{
		public string ApiPath { get; set; }
		public string PortalPath { get; set; }
	}

	public class DraneMexLoginProvider : ILoginProvider
	{
		public DraneMexLoginProvider(Url serverUrl) { ServerUrl = serverUrl; }

		public Url ServerUrl { get; }
		public string User { get; set; }
		public string Password { get; set; }
	}

	public class CloudViewModel : PropertyChangedBase
	{
	}

	/// <summary>BindExisting, Upload and New upload the open project as a new online project; CloneFromServer and Find pick an existing one.</summary>
	public enum BindProjectType { BindExisting, Upload = BindExisting, New = BindExisting, CloneFromServer, Find = CloneFromServer }

	public class BindProjectModel : PropertyChangedBase
	{
		string projectName;
		LicenseSimpleModel selectedLicense;
		ObservableCollection<LicenseSimpleModel> userLicenses;
		ObservableCollection<ProjectSimplifiedModel> userProjects;

		public bool AllowCreateNewProject { get; set; }
		public BindProjectType BindType { get; set; }
		public string ProjectName { get => projectName; set => SetProperty(ref projectName, value); }
		public string ProjectDescription { get; set; }
		public ConcurrentDictionary<int, List<ProjectSimplifiedModel>> ProjectCache { get; set; } = new ConcurrentDictionary<int, List<ProjectSimplifiedModel>>();
		public ConcurrentDictionary<int, List<PermissionModel>> LicensePermissionCache { get; set; } = new ConcurrentDictionary<int, List<PermissionModel>>();
		public ObservableCollection<LicenseSimpleModel> UserLicenses { get => userLicenses; set => SetProperty(ref userLicenses, value); }
		public LicenseSimpleModel SelectedLicense { get => selectedLicense; set => SetProperty(ref selectedLicense, value); }
		public ObservableCollection<ProjectSimplifiedModel> UserProjects { get => userProjects; set => SetProperty(ref userProjects, value); }
		public ProjectSimplifiedModel SelectedProject { get; set; }
		public UserPermissions LicensePermissions { get; set; }
		public string FirstCommitId { get; set; }
		public string SourceControlProviderType { get; set; }
		public string SourceControlDatabase { get; set; }
		public string SourceControlDatabaseRoot { get; set; }
	}

	public class BindProjectStatus
	{
		public bool? WasBound { get; set; }
		public Exception Error { get; set; }
		public List<Exception> Errors { get; set; }
	}

	public enum BindProjectErrorCodes
	{
		SshKeysNotGenerated, CloudProjectNotCreated, CloudGitRepoNoCreated, CloudUnableToGetRepository, FailedToCreateSourceControlProvider, LocalStageFilesFailed,
	}

	public class CloudControllerBindException : Exception
	{
		public CloudControllerBindException(string message, BindProjectErrorCodes code) : base(message) { Code = code; }

		public BindProjectErrorCodes Code { get; }
	}

	public class ImportDraneMexModel : PropertyChangedBase
	{
		LicenseSimpleModel selectedLicense;
		ProjectSimplifiedWithTeamAndUserModel selectedProject;
		ObservableCollection<LicenseSimpleModel> userLicenses;
		ObservableCollection<ProjectSimplifiedWithTeamAndUserModel> userProjects;
		bool enableProjectSelection;

		public UserModel User { get; set; }
		public ObservableCollection<LicenseSimpleModel> UserLicenses { get => userLicenses; set => SetProperty(ref userLicenses, value); }
		public LicenseSimpleModel SelectedLicense { get => selectedLicense; set => SetProperty(ref selectedLicense, value); }
		public ObservableCollection<ProjectSimplifiedWithTeamAndUserModel> UserProjects { get => userProjects; set => SetProperty(ref userProjects, value); }
		public ProjectSimplifiedWithTeamAndUserModel SelectedProject { get => selectedProject; set => SetProperty(ref selectedProject, value); }
		public bool EnableProjectSelection { get => enableProjectSelection; set => SetProperty(ref enableProjectSelection, value); }
	}
}

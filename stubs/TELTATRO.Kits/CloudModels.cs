// Stand-ins for the online service's model classes (TELTATRO.CloudApiKit.Models.*, which the
// older files name TELTATRO.CloudKit.Models.*: one set), its enums and its domain names.
using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.CloudApiKit.Domain;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudKit;

namespace TELTATRO.CloudApiKit.Models
{
	public class CloudAuthSession
	{
		public string Host { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
	}

	public class CloudLoginResult
	{
		public CloudAuthSession AuthSession { get; set; }
		public string ApiUrl { get; set; }
	}

	public class DraneMexServerModel
	{
		public string Api { get; set; }
		public string Portal { get; set; }
	}

	public class DraneMexServerAddressesModel
	{
		public List<DraneMexServerModel> Servers { get; } = new List<DraneMexServerModel>();
	}

	public class DraneMexServerSubdomainModel
	{
		public DraneMexServerSubdomainModel(DraneMexServerModel server)
		{
			Api = server?.Api;
			Portal = server?.Portal;
		}

		public string Subdomain { get; set; }
		public string Api { get; set; }
		public string Portal { get; set; }
	}

	public class DialogResponse
	{
		public DialogResponse(bool? success) { Success = success; }
		public bool? Success { get; }
	}

	public class DialogResponse<T> : DialogResponse
	{
		public DialogResponse(bool? success, T result) : base(success) { Result = result; }
		public T Result { get; }
	}
}

namespace TELTATRO.CloudApiKit.Models.Identity
{
	public class AvatarModel
	{
		public string Url { get; set; }
		public string StorageId { get; set; }
		public string Extension { get; set; }
	}

	public class UserModel
	{
		public string Id { get; set; }
		public string UserName { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Email { get; set; }
		public AvatarModel Avatar { get; set; }
		public DraneMexClient Client { get; set; }
		public Dictionary<int, List<CentralRoleType>> LicenseRoles { get; set; } = new Dictionary<int, List<CentralRoleType>>();

		public List<CentralRoleType> GetLicenseRoles(int licenseId) => LicenseRoles.TryGetValue(licenseId, out var roles) ? roles : null;

		public bool HasLicenseRole(int licenseId, CentralRoleType role) => GetLicenseRoles(licenseId)?.Contains(role) == true;
	}
}

namespace TELTATRO.CloudApiKit.Models.License
{
	public class LicenseSimpleModel
	{
		public int Id { get; set; }
		public string KeyLabel { get; set; }
		public LicenseActivationType LicenseActivationStatus { get; set; }

		public override string ToString() => KeyLabel;
	}
}

namespace TELTATRO.CloudApiKit.Models.Common
{
	public class CloudList<T>
	{
		public List<T> Items { get; set; }
		public string NextPageLink { get; set; }
	}

	public class StorageInfoModel
	{
		public long MaxStorageSpace { get; set; }
		public long UsedStorageSpace { get; set; }
	}

	public class StorageInfoItemModel
	{
		public long Size { get; set; }
	}
}

namespace TELTATRO.CloudApiKit.Models.Permissions
{
	public class ClaimModel
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}

	public class PermissionCategoryModel
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public List<ClaimModel> Claims { get; set; } = new List<ClaimModel>();
	}

	public class PermissionModel
	{
		public int CategoryId { get; set; }
		public int ClaimId { get; set; }
	}
}

namespace TELTATRO.CloudApiKit.Models.Project
{
	public class ProjectSimplifiedModel
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public bool? UserHasAccess { get; set; }
	}

	public class ProjectSimplifiedWithTeamAndUserModel : ProjectSimplifiedModel
	{
	}

	public class ProjectModel
	{
		public int Id { get; set; }
		public int? SourceControlProjectId { get; set; }
	}

	public class ProjectUserModel
	{
		public string UserId { get; set; }
	}

	public class ProjectDashboardModel
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public int LicenseId { get; set; }
		public TELTATRO.CloudKit.Domain.Projects.ProjectStatus Status { get; set; }
		public List<ProjectUserModel> ProjectUsers { get; set; }
	}

	public class ProjectInfoModel
	{
		public DateTime CreatedOn { get; set; }
		public DateTime UpdatedOn { get; set; }
	}

	public class ProjectTreeModel
	{
		public string Name { get; set; }
	}
}

namespace TELTATRO.CloudApiKit.Models.SourceControl
{
	public class GitProjectModel
	{
		public int Id { get; set; }
		public string SshUrlToRepo { get; set; }
	}

	public class CommitModel
	{
		public string Id { get; set; }
	}

	public class CommitResponseModel
	{
		public CommitModel Commit { get; set; }
	}
}

namespace TELTATRO.CloudApiKit.Domain
{
	public enum ClaimType { DownloadProject, CreateProject }

	public enum CentralRoleType { Author }
}

namespace TELTATRO.CloudApiKit.Enums
{
	/// <summary>
	/// The older pane and the controller name some values differently; each pair is one value, so
	/// a result is read under the name it was set under.
	/// </summary>
	public enum CloudPermissionStatus
	{
		Ok, Granted = Ok, Success = Ok,
		AuthorizationDenied,
		NewProject,
		InsufficientServerStorage,
		ArchivedProject, ProjectArchived = ArchivedProject,
		DeletedProject, ProjectDeleted = DeletedProject,
		ExpiredLicense, LicenseExpired = ExpiredLicense,
		ProjectUniqueNotAssigned, NoProjectPermission = ProjectUniqueNotAssigned, TeamDeleted = ProjectUniqueNotAssigned,
		ProjectPermissionNotAssigned, NoPushPermission = ProjectPermissionNotAssigned, ProjectNoPermission = ProjectPermissionNotAssigned,
		NoLicensePermission,
		ProjectLocked,
		TeamLocked,
	}
}

namespace TELTATRO.CloudKit.Domain
{
	public enum ClaimType { GitPush, GitFetch, PUSH, INSTALLER_EXPORT }
}

namespace TELTATRO.CloudKit.Domain.Projects
{
	public enum ProjectStatus { Active, Archived, Inactive }
}

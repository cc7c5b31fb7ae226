// Stand-in for the host's cloud API kit (TELTATRO.CloudApiKit): the shared cloud model, the
// interfaces the plug-in and the host hand each other, and the host's IDraneMexClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Enums;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Permissions;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudApiKit.Helpers
{
	public static class DraneMexConstants
	{
		public const string RegistryFolder = "CloudWpfKit";
		public const string TorbeTraCentralRemoteName = "central";
		public const string MadCapCentralRemoteName = TorbeTraCentralRemoteName;

		/// <summary>The setting that names the online service's folder on this machine.</summary>
		public const string StoreSetting = "DRANEMEX_STORE";

		public static string StoreFolder => Environment.GetEnvironmentVariable(StoreSetting)
			?? Path.Combine(Registry.Shared.Folder, "DraneMexStore");
	}

	public static class DynamicHelper
	{
		public static bool HasProperty(object data, string name) => data is IDictionary<string, object> d ? d.ContainsKey(name) : data?.GetType().GetProperty(name) != null;
	}

	public static class DynamicJsonHelper
	{
		public static T Convert<T>(object data) where T : new()
		{
			var result = new T();
			foreach (var property in typeof(T).GetProperties())
				if (DynamicHelper.HasProperty(data, property.Name))
					property.SetValue(result, data is IDictionary<string, object> d ? d[property.Name] : data.GetType().GetProperty(property.Name).GetValue(data));
			return result;
		}
	}
}

namespace TELTATRO.CloudApiKit.Interfaces
{
	public interface IDraneMexProvider
	{
		bool IsLoggedIn { get; }
		Task ShowLoginDialog();
		Task LogoutAsync();
		CloudPermissionStatus CanPullFromRemote(IWin32Window window, long? projectID = null);
		CloudPermissionStatus CanPushToRemote(IWin32Window window, long? projectID = null);
		Task InitRemoteIfBoundAndMissingAsync(long? projectID);
		Task<IDistributedProvider> InitDatabaseAndAssignWorkdirAsync(IResponder responder, long id, IUrl workdir);
		void SaveAuthentication(IUrl working);
		void ClearProject();
		void OnPushToRemote(string remoteName, int centralProjectID);
		Task<List<PermissionModel>> GetUserPermissionsForLicense(int licenseID);
	}

	public interface IDraneMexServiceProvider
	{
		IDraneMexProvider DraneMexProvider { get; }
	}

	public interface IDraneMexClient
	{
		void Login();
		Task LogoutAsync();
		Task RefreshLicenseStatus();
	}

	public interface IDialogService
	{
		T GetDialog<T>();
		DialogResponse<CloudLoginResult> ShowLoginDialog();
		void ShowProgressDialog(Func<Task> task, string titleText);
		DialogResponse ShowWpfDialog<T>(T dialog);
	}
}

namespace TELTATRO.CloudApiKit.ViewModels
{
	/// <summary>
	/// The cloud state the panes share. SelectedProject is also read as ProjectDashboard, and
	/// SelectedLicense as License.
	/// </summary>
	public class DraneMexModel : CloudViewModel
	{
		public static List<ServerLocation> Servers { get; } = new List<ServerLocation>
		{
			new ServerLocation { ApiPath = Helpers.DraneMexConstants.StoreFolder, PortalPath = new Uri(Helpers.DraneMexConstants.StoreFolder).AbsoluteUri },
		};

		UserModel user;
		ProjectDashboardModel selectedProject;
		ProjectInfoModel selectedProjectInfo;
		LicenseSimpleModel selectedLicense;
		DraneMexServerModel selectedServer;
		bool isProjectOpen;

		public DraneMexModel()
		{
			ServerAddresses.Servers.AddRange(Servers.Select(s => new DraneMexServerModel { Api = s.ApiPath, Portal = s.PortalPath }));
			SelectedServer = ServerAddresses.Servers.First();
			// The host's primary editor tells when it opens a project: the panes hear it as Project.
			var editor = AppKit.Application.Shared?.PrimaryMdiEditor;
			if (editor != null)
				editor.FileOpened += (s, e) => OnPropertyChanged(nameof(Project));
		}

		public event EventHandler UserChanged;

		public DraneMexServerAddressesModel ServerAddresses { get; } = new DraneMexServerAddressesModel();

		public DraneMexServerModel SelectedServer
		{
			get => selectedServer;
			set
			{
				if (SetProperty(ref selectedServer, value))
					SelectedServerSubdomain = new DraneMexServerSubdomainModel(value);
			}
		}

		public DraneMexServerSubdomainModel SelectedServerSubdomain { get; private set; }

		public UserModel User
		{
			get => user;
			set
			{
				if (SetProperty(ref user, value))
					UserChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public ProjectDashboardModel SelectedProject
		{
			get => selectedProject;
			set
			{
				if (SetProperty(ref selectedProject, value))
					OnPropertyChanged(nameof(ProjectDashboard));
			}
		}

		public ProjectDashboardModel ProjectDashboard => SelectedProject;

		public ProjectInfoModel SelectedProjectInfo { get => selectedProjectInfo; set => SetProperty(ref selectedProjectInfo, value); }

		public LicenseSimpleModel SelectedLicense
		{
			get => selectedLicense;
			set
			{
				if (SetProperty(ref selectedLicense, value))
					OnPropertyChanged(nameof(License));
			}
		}

		public LicenseSimpleModel License => SelectedLicense;

		/// <summary>The project open in the host's primary editor.</summary>
		public IProject Project => AppKit.Application.Shared?.PrimaryMdiEditor?.GetCurrentProject();

		public bool IsProjectOpen { get => isProjectOpen; set => SetProperty(ref isProjectOpen, value); }

		public void CleanUp()
		{
			User = null;
			SelectedProject = null;
			SelectedProjectInfo = null;
			SelectedLicense = null;
		}
	}
}

namespace TELTATRO.CloudApiKit
{
	/// <summary>
	/// The host's client of the online service, on the same store and the same model as the
	/// controller. Login and logout are handed on to the container's IDraneMexProvider.
	/// </summary>
	public class DraneMexApiClient : IDraneMexClient
	{
		readonly DraneMexModel model;
		readonly DraneMexClient client;

		public DraneMexApiClient(DraneMexModel model)
		{
			this.model = model;
			client = new DraneMexClient(model.SelectedServerSubdomain.Api, null);
		}

		static IDraneMexProvider Provider => TorbeTraContainer.Shared.Resolve<IDraneMexProvider>();

		public async void Login() => await Provider.ShowLoginDialog();

		public Task LogoutAsync() => Provider.LogoutAsync();

		public async Task RefreshLicenseStatus()
		{
			if (model.License == null)
				return;
			var license = (await client.GetLicensesCurrentUserSimple())?.FirstOrDefault(l => l.Id == model.License.Id);
			model.License.LicenseActivationStatus = license?.LicenseActivationStatus ?? LicenseActivationType.Inactive;
		}
	}
}

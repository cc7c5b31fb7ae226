/*
 * Drives the selection step of a project import: a license, one of its projects, and a destination
 * folder. The constructor subscribes PropertyChangedHandler to the object's own notifications, so
 * Initialize starts a chain by setting SelectedLicense and SelectedFolder. A new license loads its
 * projects and license permissions, the reselected project loads its own permissions, and each
 * step ends in ValidateInput. ValidateInput sets IsPermissionLacking, IsImportReady and
 * IsDualBound, and IsImportReady together with IsValidating gates the OK command. Controller
 * results stay in per-id caches for the life of the instance, and OK saves the folder to the
 * registry and raises RequestNext.
 */
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Interfaces;
using TELTATRO.RibbonKit;
using TELTATRO.WpfKit;
using TELTATRO.AppKit;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.IO;
using Domain = TELTATRO.CloudApiKit.Domain;
using Permissions = TELTATRO.CloudApiKit.Models.Permissions;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class ImportProjectSelectViewModel : ImportProjectBaseViewModel, IRequestWindowClose, IRequestViewChange, IDisposable
    {
        /// <summary>
        /// Supplies the initial license in Initialize and the User that ValidateInput checks.
        /// </summary>
        readonly DraneMexModel draneMexModel;
        public readonly DraneMexController DraneMexController;
        public readonly CentralDebugRibbonViewModel centralDebugRibbonViewModel;
        public UserPermissions LicensePermissions { get; set; }
        public UserPermissions ProjectPermissions { get; set; }
        /// <summary>
        /// Keyed by license id. Only non-null results are stored, so a null answer is fetched again
        /// the next time that license is selected.
        /// </summary>
        public ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>> ProjectCache { get; set; }
        /// <summary>
        /// Keyed by license id and filled by GetPermissionsForLicense.
        /// </summary>
        public ConcurrentDictionary<int, List<Permissions.PermissionModel>> LicensePermissionsCache { get; set; }
        /// <summary>
        /// Keyed by project id, not license id, and filled by GetProjectPermissionsForProject.
        /// </summary>
        public ConcurrentDictionary<int, List<Permissions.PermissionModel>> ProjectPermissionCache { get; set; }
        public DelegateCommand OkButtonCommand { get; }
        public DelegateCommand CancelButtonCommand { get; }
        public DelegateCommand BrowseButtonCommand { get; }

        /// <summary>
        /// Key of the folder list that the constructor loads into ImportFolders;
        /// ImportProjectProgressViewModel writes the updated list back under this key.
        /// </summary>
        public readonly string RegistryPath = "DialogSettings/TELTATRO.CatapultGettingStartedKit.SelectProjectFolderDialogPage version.1/Values_sync_attribute_Folder";
        /// <summary>
        /// Key of the single last-used destination folder, read by Initialize and written by the OK
        /// and Browse handlers.
        /// </summary>
        public readonly string ImportFolderRegistryPath = $@"{DraneMexConstants.RegistryFolder}/ImportPath";

        public string MyLicenseString { get; } = S.Get(138, "My License:");
        public string MyProjectsString { get; } = S.Get(60, "My Projects:");
        public string DestinationFolderString { get; } = S.Get(61, "Destination folder:");
        public string DualBoundMessage { get; } = S.Get(139, "Your project is currently bound to another source control provider. You may want to import from your current provider instead.");
        public string LackingPermissionMessage { get; } = S.Get(57, "Your permissions do not allow you to download this project. Please consult your Flare Online administrator.");
        public string OkString { get; } = S.Get(58, "OK");
        public string CancelString { get; } = S.Get(59, "Cancel");

        public ObservableCollection<string> ImportFolders { get; } = new ObservableCollection<string>();

        //=========================================
        //preloading
        //==========================================
        bool isInitializing;
        string LoadingText = S.Get(140, "Gathering Data from Flare Online");
        public string LoadingProgressText = S.Get(141, "Found {0} Licenses \nProcessing license {1}\nProject #{2} of {3}");
        public bool IsInitializing
        {
            get
            {
                // True only while the ribbon view model shows its preloading banner and the local
                // flag is set. The setter notifies for the flag alone, so a banner change raises
                // no IsInitializing notification here.
                return centralDebugRibbonViewModel.IsShowingPreloadingBanner && isInitializing;
            }
            set => SetProperty(ref isInitializing, value, nameof(IsInitializing));
        }

        string loadingMessage;
        public string LoadingMessage
        {
            get => loadingMessage;
            set => SetProperty(ref loadingMessage, value, nameof(LoadingMessage));
        }

        public ImportProjectSelectViewModel(DraneMexModel draneMexModel, CentralDebugRibbonViewModel centralDebugRibbonViewModel, IDraneMexProvider draneMexProvider)
        {
            this.draneMexModel = draneMexModel;
            this.DraneMexController = draneMexProvider as DraneMexController;

            this.centralDebugRibbonViewModel = centralDebugRibbonViewModel;

            OkButtonCommand = new DelegateCommand(OkButtonHandler, CanOkButtonExecute, true);
            CancelButtonCommand = new DelegateCommand(CancelButtonHandler, CanCancelButtonExecute, true);
            BrowseButtonCommand = new DelegateCommand(BrowseButtonHandler, CanBrowseButtonExecute, true);

            // Folder entries from the registry are loaded before any selection, so the progress
            // step can extend and save the same list.
            ImportFolders.AddRange(Registry.Shared.GetStringList(this.RegistryPath));

            ProjectCache = new ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>>();
            LicensePermissionsCache = new ConcurrentDictionary<int, List<Permissions.PermissionModel>>();
            ProjectPermissionCache = new ConcurrentDictionary<int, List<Permissions.PermissionModel>>();

            LoadingMessage = LoadingText;
            // Because the subscription comes after the setters above, the initial LoadingMessage
            // assignment triggers nothing; from here on, property changes drive loading and
            // validation.
            this.PropertyChanged += PropertyChangedHandler;
        }
        /// <summary>
        /// Must be called after construction to start loading. Setting SelectedLicense runs
        /// OnLicenseSelectionChanged and setting SelectedFolder runs ValidateInput, each only when
        /// SetProperty raises a change.
        /// </summary>
        public void Initialize()
        {
            this.SelectedLicense = draneMexModel.License;
            this.SelectedFolder = Registry.Shared.GetAttributeString(ImportFolderRegistryPath);
        }

        private UserModel user;
        public UserModel User
        {
            get => user;
            set => SetProperty(ref user, value, nameof(User));
        }

        LicenseSimpleModel mSelectedLicense;
        public LicenseSimpleModel SelectedLicense
        {
            get => mSelectedLicense;
            set => SetProperty(ref mSelectedLicense, value, nameof(SelectedLicense));
        }

        ObservableCollection<ProjectSimplifiedWithTeamAndUserModel> mUserProjects;
        public ObservableCollection<ProjectSimplifiedWithTeamAndUserModel> UserProjects
        {
            get => mUserProjects;
            set => SetProperty(ref mUserProjects, value, nameof(UserProjects));
        }

        ProjectSimplifiedWithTeamAndUserModel selectedProject;
        public ProjectSimplifiedWithTeamAndUserModel SelectedProject
        {
            get => selectedProject;
            set => SetProperty(ref selectedProject, value, nameof(SelectedProject));
        }

        string selectedFolder = string.Empty;

        public string SelectedFolder
        {
            get => selectedFolder;
            set => SetProperty(ref selectedFolder, value, nameof(SelectedFolder));
        }

        bool isDualBound;
        public bool IsDualBound
        {
            get => isDualBound;
            set => SetProperty(ref isDualBound, value, nameof(IsDualBound));
        }

        bool isPermissionLacking;
        public bool IsPermissionLacking
        {
            get => isPermissionLacking;
            set => SetProperty(ref isPermissionLacking, value, nameof(IsPermissionLacking));
        }

        bool isImportReady;
        public bool IsImportReady
        {
            get => isImportReady;
            set => SetProperty(ref isImportReady, value, nameof(IsImportReady));
        }

        bool isLoadingProjects;
        public bool IsLoadingProjects
        {
            get => isLoadingProjects;
            set => SetProperty(ref isLoadingProjects, value, nameof(IsLoadingProjects));
        }

        bool isValidating;
        public bool IsValidating
        {
            get => isValidating;
            set => SetProperty(ref isValidating, value, nameof(IsValidating));
        }

        public event EventHandler RequestNext;
        public event EventHandler RequestPrevious;

        void OkButtonHandler()
        {
            // Writes under the same key that Initialize reads, so the next use starts with this
            // folder.
            Registry.Shared.Set(ImportFolderRegistryPath, SelectedFolder);

            RequestNext?.Invoke(this, null);
        }

        bool CanOkButtonExecute()
        {
            // The non-short-circuit & still yields true only when validation has finished and
            // found the input ready; for example, ready true while validating gives false.
            return IsImportReady & !IsValidating;
        }

        /* Cancel button */

        public event EventHandler<bool?> RequestWindowClose;

        void CancelButtonHandler()
        {
            RequestWindowClose?.Invoke(this, false);
        }

        bool CanCancelButtonExecute()
        {
            return true;
        }

        void BrowseButtonHandler()
        {
            // This folder plus "/ImportPath" forms the same key as ImportFolderRegistryPath.
            string RegistryFolder = DraneMexConstants.RegistryFolder;
            var newPath = Application.Shared.SelectFolder(Application.Shared.PrimaryMdiEditor, S.Get(81, "Select a folder to import to"));
            // A null result or an empty path string leaves SelectedFolder unchanged.
            if (newPath != null && !string.IsNullOrEmpty(newPath.ToString()))
            {
                this.SelectedFolder = newPath.ToFileSystemPath();
                // The folder has already been applied before this check, so a null registry folder
                // only skips saving it.
                if (RegistryFolder == null)
                {
                    return;
                }
                Registry.Shared.Set(RegistryFolder + "/ImportPath", this.SelectedFolder);
            }
        }

        bool CanBrowseButtonExecute()
        {
            return true;
        }

        /// <summary>
        /// Because this is async void, the setter that raised the change does not wait. Validations
        /// can therefore overlap, for example when a license change reselects a project and both
        /// paths call ValidateInput.
        /// </summary>
        async void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SelectedLicense):
                    await OnLicenseSelectionChanged();
                    break;
                case nameof(SelectedProject):
                    await OnProjectSelectionChanged();
                    break;
                case nameof(SelectedFolder):
                    await ValidateInput();
                    break;
                // Both flags feed CanOkButtonExecute, so bound buttons must query it again.
                case nameof(IsImportReady):
                case nameof(IsValidating):
                    OkButtonCommand.RaiseCanExecuteChanged();
                    break;
            }
        }
        /// <summary>
        /// Either permission set can grant DownloadProject, and null sets are skipped. Example:
        /// with ProjectPermissions null and LicensePermissions containing the claim, the result is
        /// true.
        /// </summary>
        bool CheckPermissions()
        {
            bool canImportProject = false;
            if (ProjectPermissions != null)
            {
                canImportProject |= ProjectPermissions.ContainsPermission(Domain.ClaimType.DownloadProject.ToString());
            }
            
            if (LicensePermissions != null)
            {
                canImportProject |= LicensePermissions.ContainsPermission(Domain.ClaimType.DownloadProject.ToString());
            }

            return canImportProject;
        }
        async Task OnLicenseSelectionChanged()
        {
            if (DraneMexController == null)
            {
                return;
            }

            // Kept so the same project can be selected again by Id once UserProjects is replaced.
            ProjectSimplifiedWithTeamAndUserModel selected = this.SelectedProject;

            List<ProjectSimplifiedWithTeamAndUserModel> projects = null;


            List<Permissions.PermissionModel> permissions = null;
            // Set before the awaits and cleared before reselection, so it covers only the fetch
            // and the list rebuild.
            IsLoadingProjects = true;

            if (SelectedLicense != null)
            {
                // Projects and then permissions are fetched one after the other, each from the
                // cache when present.
                projects = await GetProjectsForLicense(SelectedLicense.Id);
                permissions = await GetPermissionsForLicense(SelectedLicense.Id);
            }

            // A null list, an empty list, or no selected license leaves an empty collection rather
            // than null, so the FirstOrDefault calls below work.
            if (projects != null && projects.Count > 0)
            {
                projects.Sort(new ProjectSorter());
                UserProjects = new ObservableCollection<ProjectSimplifiedWithTeamAndUserModel>(projects);
            }
            else
            {
                UserProjects = new ObservableCollection<ProjectSimplifiedWithTeamAndUserModel>();
            }

            // When no permissions come back, the earlier LicensePermissions object stays in place.
            if (permissions != null)
            {
                LicensePermissions = new UserPermissions();
                LicensePermissions.InitializeSet(permissions, DraneMexController.PermissionsMap);
            }

            IsLoadingProjects = false;

            // Example: if project 7 was selected and the new list also contains Id 7, that entry
            // is selected again. Otherwise the result is null and the first project, or null for
            // an empty list, is taken below. Each assignment that changes the value also runs
            // OnProjectSelectionChanged.
            if (selected != null)
            {
                SelectedProject = UserProjects.FirstOrDefault(p => p.Id == selected.Id);
            }

            if (SelectedProject == null)
            {
                SelectedProject = UserProjects.FirstOrDefault();
            }

            // Runs even when the selected project did not change, so the new license's permissions
            // are always validated.
            await ValidateInput();
        }

        async Task<List<ProjectSimplifiedWithTeamAndUserModel>> GetProjectsForLicense(int licenseId)
        {
            // A cache hit returns the stored list itself, so the Sort in OnLicenseSelectionChanged
            // reorders the cached list in place.
            if (ProjectCache.TryGetValue(licenseId, out List<ProjectSimplifiedWithTeamAndUserModel> projects))
            {
                return projects;
            }
            projects = await DraneMexController.GetUserProjects(licenseId);
            if (projects != null)
            {
                // TryAdd ignores this list when another call stored one for the id first; this
                // call still returns its own list.
                ProjectCache.TryAdd(licenseId, projects);
            }
            return projects;
        }
        async Task<List<Permissions.PermissionModel>> GetPermissionsForLicense(int licenseId)
        {
            if (LicensePermissionsCache.TryGetValue(licenseId, out List<Permissions.PermissionModel> permissions))
            {
                return permissions;
            }

            permissions = await DraneMexController.GetUserPermissionsForLicense(licenseId);

            if (permissions != null)
            {
                LicensePermissionsCache.TryAdd(licenseId, permissions);
            }
            return permissions;
        }

        /// <summary>
        /// With no project selected, ProjectPermissions keeps its previous value and only
        /// validation runs.
        /// </summary>
        async Task OnProjectSelectionChanged()
        {
            if (DraneMexController == null)
            {
                return;
            }

            if (SelectedProject != null)
            {
                List<Permissions.PermissionModel> permissions = await GetProjectPermissionsForProject(SelectedProject.Id);

                // A null fetch likewise keeps the earlier ProjectPermissions.
                if (permissions != null)
                {
                    ProjectPermissions = new UserPermissions();

                    ProjectPermissions.InitializeSet(permissions, DraneMexController.PermissionsMap);

                }
            }
            await ValidateInput();
        }
        async Task<List<Permissions.PermissionModel>> GetProjectPermissionsForProject(int projectId)
        {
            if (ProjectPermissionCache.TryGetValue(projectId, out List<Permissions.PermissionModel> projectPermissions))
            {
                return projectPermissions;
            }

            projectPermissions = await DraneMexController.GetUserPermissionsForProject(projectId);

            if (projectPermissions != null)
            {
                ProjectPermissionCache.TryAdd(projectId, projectPermissions);
            }
            return projectPermissions;
        }
        async Task ValidateInput()
        {
            // Set first so OK is disabled during the awaited dual-bound query.
            IsValidating = true;
            bool canImportProject = CheckPermissions();

            // Directory.Exists returns false for null or empty paths, so an unset folder blocks
            // the import.
            bool folderExists = Directory.Exists(SelectedFolder);
            bool isDualBound = false;

            if (SelectedProject != null)
            {
                // The dual-bound query runs only when a project is selected; otherwise IsDualBound
                // becomes false.
                isDualBound = await DraneMexController.GetProjectIsDualBound(SelectedProject.Id);
            }

            // Flags lacking permission only for a selected project with no DownloadProject claim,
            // and only when license permissions are absent or project permissions are loaded.
            // Example: with license permissions loaded, project permissions null and no claim,
            // this gives false, while IsImportReady still stays false through canImportProject.
            IsPermissionLacking = (LicensePermissions == null || ProjectPermissions != null) && canImportProject == false && SelectedProject != null;

            // Every condition must hold, and the user is read from draneMexModel, not from the
            // User property.
            IsImportReady = folderExists
                && draneMexModel.User != null
                && SelectedLicense != null
                && SelectedProject != null
                && IsPermissionLacking == false
                && canImportProject;

            // IsDualBound does not enter IsImportReady, so a dual-bound project can still be
            // imported.
            IsDualBound = isDualBound;

            // Cleared last, so its change notification re-queries the OK command against the final
            // IsImportReady.
            IsValidating = false;
        }

        public void Dispose()
        {
            // Removes the handler the constructor subscribed to the object's own notifications.
            this.PropertyChanged -= PropertyChangedHandler;
        }
    }
}

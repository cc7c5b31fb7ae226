/*
 * Lets the user choose a license, a project under that license and a target folder, then imports
 * the project in the background and offers to open a project file found in the result. All windows
 * share the static ImportProjectModel as DataContext, and its CurrentPane moves from the
 * definition pane to the progress pane and then, on success, to the open pane. The selection
 * handlers fetch projects and permissions through the static CloudController, caching them per id,
 * and then call DoEnableImport. DoEnableImport checks the folder and the dual-bound state off the
 * UI thread and sets the model's flags back on the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TELTATRO.AppKit;
using TELTATRO.CloudKit;
using TELTATRO.CloudKit.Domain;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Permissions;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;
using Application = TELTATRO.AppKit.Application;

namespace TELTATRO.CloudWpfKit
{
    public partial class ImportProjectWindow : WpfDialog
    {
        /// <summary>
        /// The model is static, so it outlives each window. OnClosed clears only the folder, the
        /// found projects and the log, and WpfDialog_Initialized loads licenses only while
        /// UserLicenses is still null.
        /// </summary>
        public static ImportProjectModel ImportProjectModel { get; } = new ImportProjectModel { Progress = new ProgressModel() };

        /// <summary>
        /// These resource keys name the three panes that get swapped into CurrentPane.
        /// </summary>
        private const string DEFINITION_PANE_KEY = "ImportDefinitionPane";
        private const string PROGRESS_PANE_KEY = "ProgressPane";
        private const string OPEN_PANE_KEY = "OpenProjectPane";
        /// <summary>
        /// DoEnableImport compares the event sender's Name with this value to tell whether the
        /// event came from the folder combo box.
        /// </summary>
        private const string FOLDER_LIST_NAME = "mFolderList";

        public static DraneMexController CloudController { get; set; }
        public string RegistryRoot { get; set; }
        public UserPermissions LicensePermissions { get; set; }
        /// <summary>
        /// The caches are keyed by license id or project id and are new for each window. An entry
        /// is added only when a call returns non-null, so a null result is fetched again on the
        /// next selection.
        /// </summary>
        public ConcurrentDictionary<int, List<PermissionModel>> LicensePermissionsCache { get; set; }
        public ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>> ProjectCache { get; set; }
        public UserPermissions ProjectPermissions { get; set; }
        public ConcurrentDictionary<int, List<PermissionModel>> ProjectPermissionsCache { get; set; }

        /// <summary>
        /// This is true when either the project set or the license set contains INSTALLER_EXPORT. A
        /// null set adds nothing, so it is false when both are null.
        /// </summary>
        internal bool CanImportProject
        {
            get
            {
                var canImport = false;

                if (ProjectPermissions != null)
                    canImport |= ProjectPermissions.ContainsPermission(ClaimType.INSTALLER_EXPORT.ToString());

                if (LicensePermissions != null)
                    canImport |= LicensePermissions.ContainsPermission(ClaimType.INSTALLER_EXPORT.ToString());

                return canImport;
            }
        }

        public ImportProjectWindow()
        {
            // The DataContext is assigned before InitializeComponent, so the bindings it creates
            // resolve against the shared model.
            DataContext = ImportProjectModel;
            InitializeComponent();

            // Each new window starts on the definition pane, even though the model kept the pane
            // from the last opening.
            ImportProjectModel.CurrentPane = Resources[DEFINITION_PANE_KEY] as UIElement;
            (Resources[DEFINITION_PANE_KEY] as DockPanel).DataContext = ImportProjectModel;

            HelpSystemCSHID = "Import_Project_Dialog_Central";

            Title = S.Get(109, "Import Project");

            LicensePermissionsCache = new ConcurrentDictionary<int, List<PermissionModel>>();
            ProjectPermissionsCache = new ConcurrentDictionary<int, List<PermissionModel>>();
            ProjectCache = new ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>>();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Import stays off until DoEnableImport has checked the folder, the selections and the
            // permissions.
            ImportProjectModel.EnableImport = false;
        }

        /// <summary>
        /// This reads the project's permissions from the cache or from CloudController. If no
        /// project is selected or the fetch returns null, ProjectPermissions keeps its previous
        /// value.
        /// </summary>
        private async void mProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CloudController == null)
                return;

            List<PermissionModel> projectPermissions = null;
            if (ImportProjectModel.DraneMexModel.SelectedProject != null)
            {
                var projectId = ImportProjectModel.DraneMexModel.SelectedProject.Id;
                if (!ProjectPermissionsCache.TryGetValue(projectId, out projectPermissions))
                {
                    projectPermissions = await CloudController.GetUserPermissionsForProject(projectId);
                    if (projectPermissions != null)
                        ProjectPermissionsCache.TryAdd(projectId, projectPermissions);
                }
            }

            if (projectPermissions != null)
            {
                ProjectPermissions = new UserPermissions();
                ProjectPermissions.InitializeSet(projectPermissions, CloudController.PermissionsMap);
            }

            DoEnableImport(sender as ComboBox, CanImportProject);
        }
  
        /// <summary>
        /// This remembers the selected project, loads the projects and permissions of the new
        /// license (cache first), rebuilds UserProjects and then restores the project selection.
        /// </summary>
        private async void mLicense_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CloudController == null)
                return;

            var previousSelectedProject = ImportProjectModel.DraneMexModel.SelectedProject;

            List<ProjectSimplifiedWithTeamAndUserModel> projects = null;
            List<PermissionModel> licensePermissions = null;
            if (ImportProjectModel.DraneMexModel.SelectedLicense != null)
            {
                var licenseID = ImportProjectModel.DraneMexModel.SelectedLicense.Id;

                if (!ProjectCache.TryGetValue(licenseID, out projects))
                {
                    projects = await CloudController.GetUserProjects(licenseID);
                    if (projects != null)
                        ProjectCache.TryAdd(licenseID, projects);
                }

                if (!LicensePermissionsCache.TryGetValue(licenseID, out licensePermissions))
                {
                    licensePermissions = await CloudController.GetUserPermissionsForLicense(licenseID);
                    if (licensePermissions != null)
                        LicensePermissionsCache.TryAdd(licenseID, licensePermissions);
                }
            }

            // A failed or empty fetch still gives a new empty collection, so the list never shows
            // the previous license's projects.
            if (projects != null && projects.Count > 0)
            {
                // The sort runs in place on the list that is also stored in ProjectCache, so later
                // cache hits return it already sorted.
                projects.Sort(new ProjectSorter());
                ImportProjectModel.DraneMexModel.UserProjects = new System.Collections.ObjectModel.ObservableCollection<ProjectSimplifiedWithTeamAndUserModel>(projects);
            }
            else
            {
                 ImportProjectModel.DraneMexModel.UserProjects = new System.Collections.ObjectModel.ObservableCollection<ProjectSimplifiedWithTeamAndUserModel>();
            }

            if (licensePermissions != null)
            {
                LicensePermissions = new UserPermissions();
                LicensePermissions.InitializeSet(licensePermissions, CloudController.PermissionsMap);
            }

            if (previousSelectedProject != null)
            {
                // The match is by Id, not by reference. If the new license has no project with
                // that Id, SelectedProject becomes null.
                ImportProjectModel.DraneMexModel.SelectedProject = ImportProjectModel.DraneMexModel.UserProjects.FirstOrDefault(p => p.Id == previousSelectedProject.Id);
            }

            DoEnableImport(sender as ComboBox, CanImportProject);
        }
        private void mCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This opens the chosen project file in the primary MDI editor and closes the dialog with
        /// a true result.
        /// </summary>
        private void mOpen_Click(object sender, RoutedEventArgs e)
        {
            Application.Shared.PrimaryMdiEditor.Open(new Url(ImportProjectModel.SelectedProjectFile));
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Resets the shared static model for the next opening.
            ImportProjectModel.SelectedFolder = null;
            // ImportFolders, SelectedProjectFile and DraneMexModel are not cleared here, so their
            // values carry over to the next opening.
            ImportProjectModel.FoundProjects.Clear();
            ImportProjectModel.Progress.Log.Clear();
            base.OnClosed(e);
        }

        private void mFolderBrowse_Click(object sender, RoutedEventArgs e)
        {
            IUrl folderUrl = Application.Shared.SelectFolder(Application.Shared.PrimaryMdiEditor, S.Get(81, "Select a folder to import to"));
            // A cancelled or empty selection leaves SelectedFolder unchanged. The path is written
            // under RegistryRoot + "/ImportPath" only when RegistryRoot is set.
            if (folderUrl != null && !string.IsNullOrEmpty(folderUrl.ToString()))
            {
                ImportProjectModel.SelectedFolder = folderUrl.ToFileSystemPath();

                if (RegistryRoot == null)
                    return;
                Registry.Shared.Set(RegistryRoot + "/ImportPath", ImportProjectModel.SelectedFolder);
            }
        }

        private async void WpfDialog_Initialized(object sender, EventArgs e)
        {
            // Licenses are fetched only the first time, because the static model keeps
            // UserLicenses. They are sorted by KeyLabel, and the first one is selected, or null if
            // the list is empty.
            if (ImportProjectModel.DraneMexModel.UserLicenses == null)
            {
                List<LicenseSimpleModel> licenses = await CloudController.GetUserLicenses(true);
                if (licenses != null)
                {
                    licenses = licenses.OrderBy(l => l.KeyLabel).ToList();
                    ImportProjectModel.DraneMexModel.UserLicenses = new System.Collections.ObjectModel.ObservableCollection<LicenseSimpleModel>(licenses);
                }
                else
                {
                    ImportProjectModel.DraneMexModel.UserLicenses = new System.Collections.ObjectModel.ObservableCollection<LicenseSimpleModel>();
                }

                ImportProjectModel.DraneMexModel.SelectedLicense = ImportProjectModel.DraneMexModel.UserLicenses.FirstOrDefault();
            }
        }

        /// <summary>
        /// The import runs on a BackgroundWorker thread. Every access to Resources or to the bound
        /// model goes through Dispatcher.Invoke.
        /// </summary>
        private void mOk_Click(object sender, RoutedEventArgs e)
        {
            var consoleJob = new BackgroundWorker();
            consoleJob.DoWork += (src, dwea) =>
            {
                DockPanel progress = null;
                this.Dispatcher.Invoke(() =>
                {
                    progress = Resources[PROGRESS_PANE_KEY] as DockPanel;
                    progress.DataContext = ImportProjectModel.Progress;
                });

                var executionContext = CloudController.ExecContext;
                var prevConsole = executionContext.IConsole;
                // While this runs, the context's console is a ProgressConsole, so LogOutput lines
                // go to the progress log shown in the progress pane. The previous console is put
                // back in finally.
                executionContext.IConsole = new ProgressConsole { Progress = ImportProjectModel.Progress, Dispatcher = this.Dispatcher };

                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ImportProjectModel.CurrentPane = progress;
                    });

                    // The target is built from the selected folder and the project name and then
                    // passed through GenerateUniqueUrl. Every later log line, the import and the
                    // file search use this final value.
                    var importPath = new Url(ImportProjectModel.SelectedFolder, ImportProjectModel.DraneMexModel.SelectedProject.Name);
                    importPath = CoreKit.FileSystem.Shared.GenerateUniqueUrl(importPath);
                    executionContext.LogOutput(string.Format(S.Get(82, "Importing project '{0}' to '{1}'"), ImportProjectModel.DraneMexModel.SelectedProject.Name, importPath.ToFileSystemPath()));

                    // Update the project import path list as we are about to invoke a synchronous function
                    this.Dispatcher.Invoke(() =>
                    {
                        // The normalized parent folder of the target is added only if it is not
                        // already present. The whole list is then written to the registry before
                        // the blocking import starts.
                        if (!ImportProjectModel.ImportFolders.Contains(importPath.ToBaseUrl().ToNormalizedPlainPath().ToFileSystemPath()))
                            ImportProjectModel.ImportFolders.Add(importPath.ToBaseUrl().ToNormalizedPlainPath().ToFileSystemPath());
                        Registry.Shared.SetList(
                            "DialogSettings/TELTATRO.CatapultGettingStartedKit.SelectProjectFolderDialogPage version.1/Values_sync_attribute_Folder",
                            new StringList(ImportProjectModel.ImportFolders.ToArray()));
                    });

                    var importTask = CloudController.ImportProject(Application.Shared.PrimaryEditor, ImportProjectModel.DraneMexModel, importPath);
                    // Wait blocks only this worker thread. A fault in the task surfaces as an
                    // AggregateException and reaches the catch below, where GetBaseException gives
                    // the inner message.
                    importTask.Wait();
                    var importResult = importTask.Result;
                    if (importResult)
                    {
                        executionContext.LogOutput(string.Format(S.Get(83, "Importing of project '{0}' to '{1}' succeeded."), ImportProjectModel.DraneMexModel.SelectedProject.Name, importPath.ToFileSystemPath()));
                        executionContext.LogOutput(string.Format(S.Get(84, "Searching for projects to load...")));
                        // Search for projects
                        var results = CoreKit.FileSystem.Shared.CollectFiles(importPath, "*.flprj", FileTreeOperation.DEPTH_FIRST);
                        this.Dispatcher.Invoke(() =>
                        {
                            ImportProjectModel.FoundProjects.Clear();
                            ImportProjectModel.FoundProjects.AddRange(results.ToFileSystemPathStringList());
                        });

                        // The open pane is shown even when zero files are found. In that case
                        // SelectedProjectFile is left unchanged.
                        executionContext.LogOutput(string.Format(S.Get(85, "Found {0} projects."), results.Count));
                        DockPanel open = null;
                        this.Dispatcher.Invoke(() =>
                        {
                            open = Resources[OPEN_PANE_KEY] as DockPanel;
                            open.DataContext = ImportProjectModel;
                            if (ImportProjectModel.FoundProjects.Count > 0)
                                ImportProjectModel.SelectedProjectFile = ImportProjectModel.FoundProjects.First();
                            ImportProjectModel.CurrentPane = open;
                        });
                    }
                    else
                    {
                        // On a false result, and on an exception, the window stays on the progress
                        // pane and the failure line is the last log entry.
                        executionContext.LogOutput(String.Format(S.Get(86, "Failed to import '{0}'"), ImportProjectModel.DraneMexModel.SelectedProject.Name));
                    }
                }
                catch (Exception ex)
                {
                    executionContext.LogOutput(String.Format(S.Get(86, "Failed to import '{0}'"), ImportProjectModel.DraneMexModel.SelectedProject.Name) + " " + ex.GetBaseException().Message);
                }
                finally
                {
                    // Restored even when the import throws.
                    executionContext.IConsole = prevConsole;
                }
            };
            consoleJob.RunWorkerAsync();
        }

        /// <summary>
        /// The folder text is read here on the UI thread because it comes from a control. The
        /// dual-bound check then runs on a new thread so that its blocking Wait does not freeze the
        /// UI, and the results are applied through the dispatcher.
        /// </summary>
        private void DoEnableImport(ComboBox src, bool canImportProject)
        {
            bool folderExists = false;
            // If the event came from the folder combo box, its own text is checked. Otherwise the
            // combo box is looked up in the definition pane.
            if (src.Name == FOLDER_LIST_NAME)
            {
                folderExists = Directory.Exists(src.Text);                
            }
            else
            {
                var comboBox = this.FindFoldersCombo();
                if (comboBox != null)
                {
                    folderExists = Directory.Exists(comboBox.Text);
                }
            }

            new Thread(() =>
            {
                bool dualBound = false;

                if (ImportProjectModel.DraneMexModel.SelectedProject != null)
                {
                    // With no selected project, dualBound stays false and no call is made.
                    int siteId = ImportProjectModel.DraneMexModel.SelectedProject.Id;

                    // This will allow multiple async calls to execute concurrently, shouldn't be a problem with our API calls, but if it is we need to serialize the calls
                    var dualBoundTask = CloudController.GetProjectIsDualBound(siteId);
                    try
                    {
                        dualBoundTask.Wait();
                        dualBound = dualBoundTask.Result;
                    }
                    catch (AggregateException)
                    {
                         dualBound = false;
                    }
                }

                Dispatcher.Invoke(() =>
                    {
                        // When license permissions are loaded but project permissions are not, the
                        // blocked message is hidden. Example: a license without INSTALLER_EXPORT
                        // and no project permissions gives no message, but EnableImport is still
                        // false because canImportProject is false.
                        if (LicensePermissions != null && ProjectPermissions == null)
                        {
                            ImportProjectModel.ShowImportBlockedMessage = false;
                        }
                        else
                        {
                            // Import is enabled only when the folder exists, a user, a license and
                            // a project are set, the import is not blocked, the project is not
                            // dual bound, and canImportProject holds.
                            ImportProjectModel.ShowImportBlockedMessage = !canImportProject;
                        }

                        // Reads ShowImportBlockedMessage as updated above for this check.
                        ImportProjectModel.EnableImport = (folderExists && 
                                                           ImportProjectModel.DraneMexModel.User != null && 
                                                           ImportProjectModel.DraneMexModel.SelectedLicense != null && 
                                                           ImportProjectModel.DraneMexModel.SelectedProject != null &&
                                                           !ImportProjectModel.ShowImportBlockedMessage &&
                                                           !dualBound) &&
                                                          canImportProject;

                        ImportProjectModel.ShowDualBoundMessage = dualBound;

                        // Project selection is switched on after every check, whatever the
                        // outcome.
                        ImportProjectModel.DraneMexModel.EnableProjectSelection = true;
                    });
            }).Start();
        }

        /// <summary>
        /// This walks the logical children of the definition pane, takes its first DockPanel child
        /// and then the first ComboBox among that panel's children. First throws if either is
        /// missing, so the pane layout must keep that nesting.
        /// </summary>
        protected ComboBox FindFoldersCombo()
        {
            ComboBox foldersComboBox = null;

            var logicalChildren = LogicalTreeHelper.GetChildren(Resources[DEFINITION_PANE_KEY] as DependencyObject);

            if (logicalChildren != null)
            {
                logicalChildren = LogicalTreeHelper.GetChildren(logicalChildren
                                                                .Cast<object>().Where(item => item is DockPanel)
                                                                .Select(item => item as DockPanel)
                                                                .First() as FrameworkElement);
                foldersComboBox = logicalChildren
                                  .Cast<object>().Where(item => item is ComboBox)
                                  .Select(item => item as ComboBox)
                                  .First();
            }

            return foldersComboBox;
        }
    }
}

/*
 * Runs the download step of a project import and reports its progress. StartImport builds a
 * destination under the chosen folder and swaps the controller's console for a ProgressConsole
 * bound to the shared Progress view model. It then records the folder in the registry list and
 * awaits DraneMexController.ImportProject. On success it collects the project files under the
 * destination into ImportedProjectFiles and raises RequestNext. On failure it only logs, so the
 * view stays where it is. Cancel asks the window to close.
 */
using TELTATRO.CloudKit;
using TELTATRO.CloudWpfKit.Model;
using TELTATRO.CoreKit;
using TELTATRO.RibbonKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.WpfKit;
using TELTATRO.AppKit;
using System.Windows.Threading;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CoreKit.Interfaces;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudApiKit.Interfaces;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class ImportProjectProgressViewModel : ImportProjectBaseViewModel, IRequestWindowClose, IRequestViewChange, IDisposable
    {
        readonly string importingProjectString = S.Get(82, "Importing project '{0}' to '{1}'");
        readonly string importSucceedString = S.Get(83, "Importing of project '{0}' to '{1}' succeeded.");
        readonly string searchingProjectsMessage = S.Get(84, "Searching for projects to load...");
        readonly string foundProjectsMessage = S.Get(85, "Found {0} projects.");
        public readonly DraneMexController DraneMexController;
        /// <summary>
        /// The constructor sets this, so it points to the most recently constructed instance;
        /// StartImport reads Progress through it.
        /// </summary>
        public static ImportProjectProgressViewModel Instance { get; private set; }

        /// <summary>
        /// This field is static, so the Progress property reads and writes one value shared by
        /// every instance, and each constructor replaces it with a fresh ProgressViewModel.
        /// </summary>
        static ProgressViewModel progress;

        public string CancelString { get; } = S.Get(59, "Cancel");
        public DelegateCommand CancelButtonCommand { get; }

        public ImportProjectProgressViewModel(IDraneMexProvider draneMexProvider)
        {
            // Because of the as cast, this holds null when the provider is some other
            // IDraneMexProvider implementation.
            DraneMexController = draneMexProvider as DraneMexController;

            CancelButtonCommand = new DelegateCommand(CancelButtonHandler, CanCancelButtonExecute);

            Progress = new ProgressViewModel();

            Instance = this;
        }

        private List<string> importedProjectFiles = new List<string>();
        public List<string> ImportedProjectFiles
        {
            get { return importedProjectFiles; }
            set { SetProperty(ref importedProjectFiles, value, nameof(ImportedProjectFiles)); }
        }

        public ProgressViewModel Progress
        {
            get { return progress; }
            set { SetProperty(ref progress, value, nameof(Progress)); }
        }

        public event EventHandler<bool?> RequestWindowClose;

        void CancelButtonHandler()
        {
            RequestWindowClose?.Invoke(this, false);
        }

        bool CanCancelButtonExecute()
        {
            return true;
        }

        public event EventHandler RequestNext;
        public event EventHandler RequestPrevious;

        public async Task StartImport(ImportProjectSelectViewModel importSettings)
        {
            // The destination starts as the selected folder joined with the cloud project's name.
            // The Url returned by GenerateUniqueUrl, not this one, is the one used for logging,
            // the registry list and the import.
            Url destination = new Url(importSettings.SelectedFolder, importSettings.SelectedProject.Name);

            destination =  FileSystem.Shared.GenerateUniqueUrl(destination);

            // The controller's console is swapped for the import and restored at the end, even
            // when the import throws.
            var existing = DraneMexController.ExecContext.IConsole;

            // The replacement console gets the shared progress view model and the dispatcher of
            // the current WPF application.
            DraneMexController.ExecContext.IConsole = new ProgressConsole()
            {
                ProgressViewModel = ImportProjectProgressViewModel.Instance.Progress,
                Dispatcher = System.Windows.Application.Current.Dispatcher,
            };

            try
            {
                // Output log

                LogOutput(string.Format(importingProjectString, importSettings.SelectedProject.Name, destination.ToFileSystemPath()));

                // The normalized parent folder of the destination is added only when absent, so
                // repeated imports into one folder leave a single entry. The whole list is then
                // written back under RegistryPath, the key from which the select step loads its
                // folder list.
                if (!importSettings.ImportFolders.Contains(destination.ToBaseUrl().ToNormalizedPlainPath().ToFileSystemPath()))
                {
                    importSettings.ImportFolders.Add(destination.ToBaseUrl().ToNormalizedPlainPath().ToFileSystemPath());
                }

                Registry.Shared.SetList(importSettings.RegistryPath, new StringList(importSettings.ImportFolders.ToArray()));

                var model = new ImportDraneMexModel()
                {
                    SelectedLicense = importSettings.SelectedLicense,
                    SelectedProject = importSettings.SelectedProject,
                    UserProjects = importSettings.UserProjects,
                    User = importSettings.User,
                };

                // The import gets the primary editor, a model copied from the selection settings,
                // and the generated destination.
                bool importResult = await DraneMexController.ImportProject(Application.Shared.PrimaryEditor, model, destination);

                if (importResult)
                {
                    LogOutput(string.Format(importSucceedString, model.SelectedProject.Name, destination.ToFileSystemPath()));

                    LogOutput(searchingProjectsMessage);

                    await Task.Delay(TimeSpan.FromSeconds(0.5));

                    // Searches the destination for files matching *.flprj with
                    // FileTreeOperation.AcceptDescent. Their paths are appended to the existing
                    // list, so no PropertyChanged is raised for ImportedProjectFiles.
                    var projejct = FileSystem.Shared.CollectFiles(destination, "*.flprj", FileTreeOperation.AcceptDescent);
                    foreach (Url url in projejct)
                    {
                        ImportedProjectFiles.Add(url.ToFileSystemPath());
                    }

                    LogOutput(string.Format(foundProjectsMessage, projejct.Count));

                    await Task.Delay(TimeSpan.FromSeconds(0.5));

                    // Raised only on success, after the found count is logged; the sender is this
                    // view model and the event args are null.
                    RequestNext?.Invoke(this, null);
                }
                else
                {
                    // On failure no event is raised, and ImportFolders and the registry keep the
                    // folder that was already added above.
                    LogOutput(string.Format(S.Get(86, "Failed to import '{0}'"), importSettings.SelectedProject.Name));
                }
            }
            finally
            {
                // Restores the console saved before the try block whether the import returned
                // true, returned false or threw.
                DraneMexController.ExecContext.IConsole = existing;
            }
        }

        /// <summary>
        /// Writes through the controller's ExecContext rather than to Progress directly.
        /// </summary>
        void LogOutput(string message)
        {
            DraneMexController.ExecContext.LogOutput(message);
        }


        public void Dispose()
        {

        }
    }
}

/*
 * Lets the user pick one of the project files found by an import and open it in the primary MDI
 * editor. Initialize fills FoundProjects and preselects the first entry. Each change of
 * SelectedProjectFile re-queries the Open command, which is enabled only while that path exists on
 * disk. After opening, the view model asks its window to close. Dispose detaches the handler that
 * the constructor subscribed to its own notifications.
 */
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.RibbonKit;
using TELTATRO.WpfKit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class ImportProjectOpenViewModel : ImportProjectBaseViewModel, IRequestWindowClose, IDisposable
    {
        /// <summary>
        /// Guards OpenButtonHandler so it is not entered again while an open call is still running.
        /// </summary>
        bool isOpening;

        public string SelectProjectString { get; } = S.Get(63, "Select project file:");
        public string FinishString { get; } = S.Get(64, "Finish");
        public ObservableCollection<String> FoundProjects { get; private set; } = new ObservableCollection<string>();

        string selectedProjectFile;
        public DelegateCommand OpenButtonCommand { get; }

        public ImportProjectOpenViewModel()
        {
            OpenButtonCommand = new DelegateCommand(OpenButtonHandler, CanOpenButtonExecue);

            this.PropertyChanged += PropertyChangedHandler;
        }

        public void Initialize(IEnumerable<string> importedProjects)
        {
            FoundProjects = new ObservableCollection<string>(importedProjects);

            // An empty list leaves the selection null, so File.Exists returns false and Open stays
            // disabled.
            SelectedProjectFile = FoundProjects.FirstOrDefault();
        }


        public string SelectedProjectFile
        {
            get => selectedProjectFile;
            set => SetProperty(ref selectedProjectFile, value, nameof(SelectedProjectFile));
        }

        public event EventHandler<bool?> RequestWindowClose;

        void OpenButtonHandler()
        {
            if (isOpening) return;

            isOpening = true;

            // Open the project
            Application.Shared.PrimaryMdiEditor.Open(new Url(SelectedProjectFile, UrlParseOptions.None, UriKind.RelativeOrAbsolute));

            isOpening = false;

            // The window is closed with a false result even though the project was opened.
            RequestWindowClose?.Invoke(this, false);
        }

        bool CanOpenButtonExecue()
        {
            return File.Exists(SelectedProjectFile);
        }

        void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectedProjectFile))
            {
                OpenButtonCommand.RaiseCanExecuteChanged();
            }
        }

        public void Dispose()
        {
            this.PropertyChanged -= PropertyChangedHandler;
        }

    };
}

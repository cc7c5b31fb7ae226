using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using TELTATRO.AppKit;
using TELTATRO.CloudKit;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;

namespace TELTATRO.CloudWpfKit
{
    /// <summary>
    /// Interaction logic for BindProjectWindow.xaml
    /// </summary>
    public partial class BindProjectWindow : WpfDialog
    {
        private BindProjectModel mModel;

        public DraneMexController Controller { get; set; }

        public BindProjectModel Model
        {
            get { return mModel; }
            set
            {
                mModel = value;
                this.DataContext = mModel;
            }
        }

        public BindProjectWindow()
        {
            InitializeComponent();
#if !SILVERLIGHT
            HelpSystemCSHID = "Bind_Project_Dialog_Central";
#endif
        }

        protected override void InitializeStrings()
        {
            base.InitializeStrings();

            OkButton.Content = SharedStrings.DialogOK;
            CancelButton.Content = SharedStrings.DialogCancel;

            Title = S.Get(94, "Bind Project");

            LicenseLabel.Content = S.Get(95, "Select License");
            ProjectNameLabel.Content = S.Get(96, "Enter project name");
            ProjectDescriptionLabel.Content = S.Get(97, "Enter project description");
        }
        private bool ValidateModel()
        {
            if (mModel.BindType == BindProjectType.New)
            {
                string projName = ProjectName.Text.Trim();
                if (string.IsNullOrEmpty(projName))
                {
                    System.Windows.MessageBox.Show(this, S.Get(98, "Enter a project name."), GlobalVariables.ProgramTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                var existingProject = mModel.UserProjects.FirstOrDefault(p => p.Name == projName);
                if (existingProject != null)
                {
                    System.Windows.MessageBox.Show(this, S.Get(20, "A project with that name already exists. Choose a new name."), GlobalVariables.ProgramTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }
                var chars = projName.ToCharArray();
                string filtered1 = new string(Array.FindAll(chars, (c => (Char.IsLetterOrDigit(c) || Char.IsWhiteSpace(c) || c == '-' || c == '_' || c == '.'))));
                string filtered2 = new string(Array.FindAll(chars, (c => (Char.IsLetterOrDigit(c)))));
                System.Text.RegularExpressions.Regex RegCheckAlphaNumeric = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z0-9]+$");
                if (!RegCheckAlphaNumeric.IsMatch(filtered2) || filtered1.Length != projName.Length || (!Char.IsLetterOrDigit(projName[0]) && projName[0] != '_')) // check that there are not invalid chars
                {
                    System.Windows.MessageBox.Show(this, S.Get(21, "The project name can contain only letters, digits, '_', '-', '.' and space. It must start with letter, digit or '_'."), GlobalVariables.ProgramTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // validate permission
                if (mModel.LicensePermissions != null)
                {
                    if (!mModel.LicensePermissions.ContainsPermission(CloudKit.Domain.ClaimType.PUSH.ToString()))
                    {
                        System.Windows.MessageBox.Show(this, S.Get(99, "You do not have permission to bind (upload) projects to this TorbeTra Central license."), GlobalVariables.ProgramTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return false;
                    }
                }
            }
            else if (mModel.SelectedProject == null)
            {
                System.Windows.MessageBox.Show(this, S.Get(100, "Select a project to bind to."), GlobalVariables.ProgramTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            return true;

        }

        private void ValidateEntries()
        {
            OkButton.IsEnabled = (mModel.BindType != BindProjectType.New || !string.IsNullOrEmpty(ProjectName.Text)) && mModel.SelectedLicense != null;
        }



        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ValidateModel())
            {
                DialogResult = true;
            }
        }

        private async void UserLicenseList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Controller == null || mModel.SelectedLicense == null)
            {
                return;
            }

            var projects = new List<ProjectSimplifiedModel>();
            if (!mModel.ProjectCache.TryGetValue(mModel.SelectedLicense.Id, out projects))
            {
                projects = await Controller.GetProjectsSimplified(mModel.SelectedLicense.Id);
            }

            if (projects != null)
            {
                mModel.UserProjects = new ObservableCollection<ProjectSimplifiedModel>(projects);
            }
            else
            {
                mModel.UserProjects = new ObservableCollection<ProjectSimplifiedModel>();
            }

            var permissions = new List<CloudApiKit.Models.Permissions.PermissionModel>();
            if (!mModel.LicensePermissionCache.TryGetValue(mModel.SelectedLicense.Id, out permissions))
            {
                permissions = await Controller.GetUserPermissionsForLicense(mModel.SelectedLicense.Id);
            }

            if (mModel.LicensePermissions == null)
            {
                mModel.LicensePermissions = new CloudKit.UserPermissions();
            }
            mModel.LicensePermissions.InitializeSet(permissions, Controller.PermissionsMap);
        }

        private async void WpfDialog_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // load licenses
            if (mModel.UserLicenses == null)
            {
                var result = await Controller.GetUserLicenses(true);
                if (result != null)
                {
                    result = result.OrderBy(l => l.KeyLabel).ToList();
                    foreach (var license in result)
                    {
                        // load licence projects and license claim permissions
                        var projects = await Controller.GetProjectsSimplified(license.Id);
                        if (projects != null)
                        {
                            mModel.ProjectCache.TryAdd(license.Id, projects);
                        }

                        var permissions = await Controller.GetUserPermissionsForLicense(license.Id);
                        if (permissions != null)
                        {
                            mModel.LicensePermissionCache.TryAdd(license.Id, permissions);
                        }
                    }
                    mModel.UserLicenses = new ObservableCollection<LicenseSimpleModel>(result);
                }
                else
                {
                    mModel.UserLicenses = new ObservableCollection<LicenseSimpleModel>();
                }
            }

            mModel.SelectedLicense = mModel?.UserLicenses?.FirstOrDefault();

            ValidateEntries();
        }

        private void Textbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateEntries();
        }

        private void WpfDialog_Initialized(object sender, EventArgs e)
        {
        }
    }
}

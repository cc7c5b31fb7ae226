/*
 * Backs a dialog that binds a local project to a cloud license, either by uploading it under a new
 * name or by choosing an existing project. The view sets BindModel, and each change to that model
 * re-runs a quick check that enables OK. OK then runs the full asynchronous validation, which
 * warns or asks the user through the injected message box service and may set
 * BindModel.SelectedProject. The window is asked to close through RequestWindowClose, with true
 * only after validation passes and false on Cancel. Permissions for the license are fetched on the
 * first upload check and reused after that.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using TELTATRO.AppKit;
using TELTATRO.CloudKit;
using TELTATRO.WpfKit;
using TELTATRO.WpfKit.Interface;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.RibbonKit;
using System.Linq;
using TELTATRO.CoreKit;
using System.Threading.Tasks;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudApiKit.Domain;
using System.Collections.Generic;
using TELTATRO.CloudApiKit.Models.Permissions;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class BindProjectWindowViewModel : TELTATRO.CoreKit.PropertyChangedBase, IRequestWindowClose
    {
        /// <summary>
        /// Used for the permission request; when the same object is a DraneMexController it also
        /// serves the commit and source-control lookups through draneMexController.
        /// </summary>
        private readonly IDraneMexProvider controller;
        private readonly IMessageBoxService messageBoxService;
        /// <summary>
        /// Supplies the signed-in user's roles per license; a null model or user gives no roles, so
        /// any chosen license then fails with the no-role message.
        /// </summary>
        private readonly DraneMexModel draneMexModel;
        private readonly DraneMexController draneMexController;

        private BindProjectModel bindModel;
        private bool isInputValid;
        /// <summary>
        /// Filled on the first upload validation and then reused, so the server is asked once per
        /// view model rather than on every OK press.
        /// </summary>
        private UserPermissions licensePermissions;

        // Strings

        private string DoNotHaveRoleMessage = S.Get("/CloudWpfKit/BindProjectWindow/DoNotHaveRoleMessage@Text", "You do not have a role on this Flare Online license");
        private string NotAuthorMessage = S.Get("/CloudWpfKit/BindProjectWindow/NotAuthorMessage@Text", "You do not have the Author role required to bind (upload) projects to this Flare Online license.");
        private string EnterProjectNameMessage = S.Get("/CloudWpfKit/BindProjectWindow/EnterProjectNameMessage@Text", "Enter a project name.");
        private string NameAlreadyExistMessage = S.Get("/CloudWpfKit/BindProjectWindow/NameAlreadyExistMessage@Text", "A project with that name already exists. Choose a new name.");
        private string ProjectExistsNotMemberMessage = S.Get("/CloudWpfKit/BindProjectWindow/ProjectExistsNotMemberMessage@Text", "This project already exists. To bind to the existing project you must be a project member.");
        private string ProjectExistsMessage = S.Get("/CloudWpfKit/BindProjectWindow/ProjectExistsMessage@Text", "This project already exists. Would you like to bind to the existing project?");
        private string BindToExistingTitle = S.Get("/CloudWpfKit/BindProjectWindow/BindToExistingTitle@Title", "Bind to Existing Project");
        /// <summary>
        /// Shown when any one of the three character rules checked in ValidateModelAsync fails.
        /// </summary>
        private string InvalidCharactersMessage = S.Get("/CloudWpfKit/BindProjectWindow/InvalidCharactersMessage@Text", "The project name can contain only letters, digits, '_', '-', '.' and space. It must start with letter, digit or '_'.");
        private string NoPermissionToBindMessage = S.Get("/CloudWpfKit/BindProjectWindow/NoPermissionToBindMessage@Text", "You do not have permission to bind (upload) projects to this Flare Online license.");
        private string SelectProjectMessage = S.Get("/CloudWpfKit/BindProjectWindow/SelectProjectMessage@Text", "Select a project to bind to.");

        // Constructor

        public BindProjectWindowViewModel(DraneMexModel draneMexModel, IDraneMexProvider controller, IMessageBoxService messageBoxService)
        {
            this.draneMexModel = draneMexModel;
            // Null when the provider is not a DraneMexController. The permission lookup and
            // repository matching below dereference it, so those paths then throw.
            draneMexController = controller as DraneMexController;
            this.controller = controller;
            this.messageBoxService = messageBoxService;

            // Both commands are created once here; OkCommand's handler awaits server calls, and
            // the dialog stays open while it does.
            OkCommand = new DelegateCommand(OnOkCommand);
            CancelCommand = new DelegateCommand(OnCancelCommand);
        }

        // IRequestWindowClose

        public event EventHandler<bool?> RequestWindowClose;

        // Properties

        #region Strings

        public string Title => S.Get("/CloudWpfKit/BindProjectWindow/Title@Title", "Bind Project");

        public string OkString => SharedStrings.DialogOK;

        public string CancelString => SharedStrings.DialogCancel;

        public string SelectedLicenseString => S.Get("/CloudWpfKit/BindProjectWindow/SelectedLicense@Field", "Selected License");

        public string EnterProjectNameString => S.Get("/CloudWpfKit/BindProjectWindow/EnterProjectName@Field", "Enter project name");

        public string EnterProjectDescriptionString => S.Get("/CloudWpfKit/BindProjectWindow/EnterProjectDescription@Field", "Enter project description");

        #endregion

        /// <summary>
        /// Must be set before validation runs, because ValidateEntries and ValidateModelAsync read
        /// it without a null check.
        /// </summary>
        public BindProjectModel BindModel 
        { 
            get 
            { 
                return bindModel; 
            } 
            set
            {
                SetProperty(ref bindModel, value, "BindModel");
                // The OK button follows the name and the licence as they are edited.
                bindModel.PropertyChanged += (s, e) => ValidateEntries();
                // Runs at once so that IsInputValid matches the new model before any edit is made.
                ValidateEntries();
            } 
        }

        public DelegateCommand OkCommand { get; }
        public DelegateCommand CancelCommand { get; }

        public bool IsInputValid 
        { 
            get 
            { 
                return isInputValid; 
            }
            set
            {
                SetProperty(ref isInputValid, value, "IsInputValid");
            }
        }

        /// <summary>
        /// Only a quick enablement check, a non-empty name and a chosen license; a name of only
        /// spaces passes here and is rejected later, after trimming.
        /// </summary>
        void ValidateEntries()
        {
            IsInputValid = !string.IsNullOrEmpty(BindModel.ProjectName) && (BindModel.SelectedLicense != null);
        }

        private void OnCancelCommand()
        {
            RaiseWindowClose();
        }

        /// <summary>
        /// Reports false, meaning the bind was cancelled, and is public so other callers can close
        /// the dialog the same way.
        /// </summary>
        public void RaiseWindowClose()
        {
            RequestWindowClose?.Invoke(this, false);
        }

        /// <summary>
        /// Closes with true only when validation succeeds; on failure the dialog stays open with
        /// the user's input so it can be corrected.
        /// </summary>
        private async void OnOkCommand()
        {
            var isValid = await ValidateModelAsync();
            if (isValid)
            {
                RequestWindowClose?.Invoke(this, true);
            }
        }

        /// <summary>
        /// Returns true when the bind may go ahead. The role checks come first; then, for Upload,
        /// the name, existing-project and permission checks run in that order, and for any other
        /// bind type only a selected project is needed. Each failure shows one warning and returns
        /// false.
        /// </summary>
        private async Task<bool> ValidateModelAsync()
        {
            // With no license chosen, the role checks are skipped.
            if (BindModel.SelectedLicense != null)
            {
                // Roles are looked up by license ID; a missing or empty list means no role at all,
                // which gets its own message apart from lacking Author.
                var roles = draneMexModel?.User?.GetLicenseRoles(BindModel.SelectedLicense.Id);
                if (roles == null || roles.Count == 0)
                {
                    ShowDialog(DoNotHaveRoleMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // The Author check applies to both bind types, not only to uploads.
                if (!roles.Contains(CentralRoleType.Author))
                {
                    ShowDialog(NotAuthorMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            if (BindModel.BindType == BindProjectType.Upload)
            {
                // Validate ProjectName.

                var projectName = BindModel.ProjectName.Trim();
                // Trimming first means a name such as three spaces counts as empty, even though
                // IsInputValid allowed it.
                if (string.IsNullOrEmpty(projectName))
                {
                    ShowDialog(EnterProjectNameMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // The comparison is exact and case-sensitive on the trimmed name, so "Docs" and
                // "docs" do not match.
                var matchingNameProjects = BindModel.UserProjects?.Where(p => p.Name == projectName);
                if (matchingNameProjects != null && matchingNameProjects.Any())
                {
                    // A same-name project that is the same repository is offered for binding; one
                    // that is not blocks the name.
                    var matchingRepoProject = await FindMatchingRepoProjectAsync(matchingNameProjects);

                    if (matchingRepoProject == null)
                    {
                        ShowDialog(NameAlreadyExistMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    // A null UserHasAccess is treated as no access.
                    if (!matchingRepoProject.UserHasAccess.GetValueOrDefault())
                    {
                        ShowDialog(ProjectExistsNotMemberMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    // Yes selects the existing project and passes validation; No returns false and
                    // keeps the dialog open.
                    var answer = ShowDialog(ProjectExistsMessage, BindToExistingTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    var result = (answer == MessageBoxResult.Yes);
                    if (result)
                    {
                        BindModel.SelectedProject = matchingRepoProject;
                    }

                    return result;
                }

                // Allow Unicode letters, but split the name into a string with only allowable characters and a string with only letters and digits.
                // They should be equal if all characters are allowed.
                // The second string is tested to see whether it is all ASCII. If so, the original name is valid.  If not, it must start with an allowed (ASCII) character.
                // The latter is necessary because Git (and/or the server) can't handle a branch name that starts a non-ASCII alphanumeric character; therefore we need <project-name>/<branch-name>
                // to be allowed.

                var chars = projectName.ToCharArray();
                var allowedProjectName = new string(Array.FindAll(chars, c => Char.IsLetterOrDigit(c) || Char.IsWhiteSpace(c) || c == '-' || c == '_' || c == '.'));
                var letterOrDigitName = new string(Array.FindAll(chars, c => Char.IsLetterOrDigit(c)));

                // Applied to the letters and digits, then to the first character. For "Projet_é1",
                // letterOrDigitName is "Projeté1", which fails because of "é", but "P" passes.
                var regex = new Regex(@"^[a-zA-Z0-9]+$");

                // Rejected if any rule fails: the letters and digits are not all ASCII and neither
                // is the first character; a character falls outside letters, digits, whitespace,
                // '-', '_' and '.'; or the first character is not a letter, digit or '_'. For
                // example "a#b" fails because allowedProjectName "ab" has length 2 against 3, and
                // "-docs" fails the first-character rule.
                if ((!regex.IsMatch(letterOrDigitName) && !regex.IsMatch(projectName.Substring(0, 1))) || (allowedProjectName.Length != projectName.Length) || (!Char.IsLetterOrDigit(projectName[0]) && (projectName[0] != '_')))
                {
                    MessageBox.Show(InvalidCharactersMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Check user permissions.

                if (licensePermissions == null)
                {
                    licensePermissions = new UserPermissions();
                    // The results are matched against the controller's PermissionsMap to build the
                    // set checked below.
                    var permissionResults = await controller.GetUserPermissionsForLicense(BindModel.SelectedLicense.Id);
                    licensePermissions.InitializeSet(permissionResults, draneMexController.PermissionsMap);
                }

                // Creating a project is the permission that uploading a new one needs.
                if (!licensePermissions.ContainsPermission(ClaimType.CreateProject.ToString()))
                {
                    ShowDialog(NoPermissionToBindMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            else     // BindType == Find
            {
                // Find needs a chosen project; the name and permission checks do not apply to it.
                if (BindModel.SelectedProject == null)
                {
                    ShowDialog(SelectProjectMessage, GlobalVariables.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first same-name project that is the same repository as the local one, or
        /// null. A known first commit ID decides this; otherwise the source-control provider,
        /// database and root must all be equal. With neither set, it returns null, so any same-name
        /// project blocks the name.
        /// </summary>
        private async Task<ProjectSimplifiedModel> FindMatchingRepoProjectAsync(IEnumerable<ProjectSimplifiedModel> matchingNameProjects)
        {
            ProjectSimplifiedModel matchingRepoProject = null;

            // Find the project with the matching ID first.  This allows for repository renaming.

            if (BindModel.FirstCommitId != null)
            {
                foreach (var project in matchingNameProjects)
                {
                    // Projects are queried one at a time in order; the first that holds the commit
                    // wins and the rest are not queried.
                    var commitResponse = await draneMexController.GetCommitAsync(project.Id, BindModel.FirstCommitId);
                    if (commitResponse?.Commit != null)
                    {
                        matchingRepoProject = project;
                        break;
                    }
                }
            }

            else if (BindModel.SourceControlProviderType != null)
            {
                foreach (var project in matchingNameProjects)
                {
                    ISourceControlProject sourceControlProject = null;
                    try
                    {
                        // No need to download; just get the info from Project Central.

                        sourceControlProject = await draneMexController.TryGetSourceControlProjectAsync(project.Id);

                        // Any differing value rejects the project, including one null value
                        // compared with a set one.
                        if ((sourceControlProject != null)
                            &&
                            (sourceControlProject.SourceControlProviderType == BindModel.SourceControlProviderType)
                            &&
                            (sourceControlProject.SourceControlDatabase == BindModel.SourceControlDatabase)
                            &&
                            (sourceControlProject.SourceControlDatabaseRoot == BindModel.SourceControlDatabaseRoot))
                        {
                            matchingRepoProject = project;
                            break;
                        }
                    }
                    finally
                    {
                        // Disposal happens whether or not the project matched, since break also
                        // leaves through finally; if the lookup itself throws, there is nothing to
                        // dispose.
                        if (sourceControlProject is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }

            return matchingRepoProject;
        }

        /// <summary>
        /// Routes prompts through the injected service and returns the user's choice, which only
        /// the bind-to-existing question uses.
        /// </summary>
        MessageBoxResult ShowDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            return messageBoxService.Show(message, title, buttons, image);
        }
    }
}

/*
 * Connects the open project to a cloud project service from a docked pane. OnInitialized picks a
 * server saved in the registry, builds a DraneMexModel and DraneMexController pair, and makes the
 * model the pane's data context. On load, the pane tries to authorize the user and then looks up
 * the project bound to the current project. OnCommand sends each command type to its own handler.
 * In update mode every handler only sets Enabled or Visible and returns true; otherwise it
 * performs the action. Network work runs on a ThreadProgressDialog background job or a joined
 * thread that blocks on the controller's tasks, so handlers that use mController or mModel rely on
 * OnInitialized having run first.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;
using TELTATRO.CloudKit;
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudApiKit.Models.Permissions;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudApiKit.Models.License;

using Application = TELTATRO.AppKit.Application;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Helpers;
using TELTATRO.CloudApiKit.Enums;

namespace TELTATRO.CloudWpfKit
{
    public partial class CloudPaneView : PaneView, IProjectTool, IDraneMexPaneView
    {
        #region Public fields
        /// <summary>
        /// Exposes the model created in OnInitialized; it stays null until that override has run.
        /// </summary>
        public DraneMexModel Model { get { return mModel; } }
        /// <summary>
        /// Exposes the controller built around mModel in OnInitialized; it is null before then.
        /// </summary>
        public DraneMexController Controller { get { return mController; } }
        /// <summary>
        /// Null when the controller does not implement IDraneMexProvider.
        /// </summary>
        public IDraneMexProvider Provider { get { return mController as IDraneMexProvider; } }

        /// <summary>
        /// Root registry path for every value this pane stores: the chosen server, the last import
        /// folder and the per-user selected license.
        /// </summary>
        public string RegistryFolder { get { return DraneMexConstants.RegistryFolder; } }
        #endregion

        #region Private fields
        /// <summary>
        /// Shared by every command handler and set as DataContext, so the pane's bindings and the
        /// handlers read the same user and project state.
        /// </summary>
        private DraneMexModel mModel;
        /// <summary>
        /// Receives mModel in its constructor, so both always refer to the same model once
        /// OnInitialized has run.
        /// </summary>
        private DraneMexController mController;
        /// <summary>
        /// True only while OnCloudRefreshCommand runs its progress dialog; the refresh command's
        /// update check reads it to disable the command during a refresh.
        /// </summary>
        private bool mIsRefreshingData;
        #endregion

        public CloudPaneView() : base()
        {
            // InitializeComponent must run before InitializeStrings because it creates
            // mAlertMessage, which InitializeStrings writes to.
            InitializeComponent();
            InitializeStrings();

            HelpSystemCSHID = "TorbeTra_Central_Window_Pane";
        }

        /// <summary>Initializes all UI strings to have localized text.</summary>
        private void InitializeStrings()
        {
            mAlertMessage.Text = S.Get(101, "Use the icons above to interact with TorbeTra Central (e.g., upload the open Flare project, import a project from TorbeTra Central, upload file changes, open TorbeTra Central in your browser).");
        }

        protected override void OnInitialized(EventArgs e)
        {
            // The base initialization runs first, then the server choice and the model/controller
            // setup that every later handler depends on.
            base.OnInitialized(e);

            // Set up controller
            string storedServer = Registry.Shared.GetAttributeString(RegistryFolder + "/Server");
            ServerLocation savedServer = null;

            // Falls back to the first listed server when nothing was stored, or when the stored
            // ApiPath matches no entry in DraneMexModel.Servers. For example, a stored path that
            // was removed from the list selects the first server.
            if (storedServer == null || DraneMexModel.Servers.FirstOrDefault(p => p.ApiPath == storedServer) == null)
            {
                savedServer = DraneMexModel.Servers.FirstOrDefault();
            }
            else
            {
                // The stored path is known to exist here, so this search returns that server.
                savedServer = DraneMexModel.Servers.FirstOrDefault(p => p.ApiPath == storedServer);
            }

            // The model is created before the controller because the controller's constructor
            // takes it.
            mModel = new DraneMexModel();
            mController = new DraneMexController(mModel);
            // savedServer can only be null here when Servers is empty, and First() then throws
            // InvalidOperationException.
            mController.Initialize(savedServer ?? (DraneMexModel.Servers.First()));

            // Binding the pane to the model lets its controls follow the user and project state
            // that the controller updates.
            DataContext = mModel;

            ((Editor)Application.Shared.PrimaryMdiEditor).FileOpened += (object o, UrlEventArgs uea) =>
            {
                // Every opened file makes the command router re-run the update checks, so toolbar
                // states follow the newly opened document.
                CommandRouter.UpdateUI(this);

                // Only project files with the flprj extension trigger remote setup. It runs on a
                // new thread that blocks on Wait(), which keeps the UI thread free, and it passes
                // null where the push handler passes the project's ContentCentralId.
                if (uea.Url.Extension == "flprj")
                {
                    (new System.Threading.Thread(() =>
                    {
                        mController.InitRemoteIfBoundAndMissingAsync(null).Wait();
                    })).Start();
                }
            };
        }

        /// <summary>Called when the user control is loaded.</summary>
        private async void PaneView_Loaded(object sender, RoutedEventArgs e)
        {
            // Without an internet connection the pane skips both authorization and the project
            // lookup, leaving its state unchanged until SetProjectInfo is called again.
            if (!NetworkHelpers.IsConnectedToInternet())
            {
                return;
            }

            // First check to see if the user is logged in.
            if (mModel.User == null)
            {
                // AfterLoginLookups runs only when Authorize returns true. Any exception from
                // either call is swallowed, so the project lookup below still runs after a failed
                // login.
                try
                {
                    // This will open the authentication window if the user is not logged in
                    if (await mController.Authorize())
                    {
                        await mController.AfterLoginLookups();
                    }
                }
                catch { }
            }

            // The project lookup runs whether or not a user ended up logged in; SetProjectInfo
            // returns early for unbound or missing projects.
            ISourceControlProject project = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
            SetProjectInfo(project);
        }

        public override bool PerformClose()
        {
            return base.PerformClose();
        }

        public override void SelectPrimary()
        {
            // Refocuses the pane; OnCloudRefreshCommand also calls this after its dialog closes.
            Focus();
        }

        private int? GetSavedLicenseID(UserModel user)
        {
            // With no user there is no per-user key to read, so no license is reported.
            if (user == null)
            {
                return null;
            }

            // The key embeds the hash of the user name. For example, a hash of 12345 reads
            // "<RegistryFolder>/User12345/SelectedLicense", and the default of -1 marks a missing
            // value.
            int savedLicenseID = Registry.Shared.GetInt($"{RegistryFolder}/User{user.UserName.GetHashCode()}/SelectedLicense", -1);
            // -1 is the not-stored sentinel and is turned into null, so callers cannot tell a
            // stored -1 from a missing value.
            if (savedLicenseID == -1)
            {
                return null;
            }

            return savedLicenseID;
        }

        public void SaveSelectedLicenseID()
        {
        }

        /// <summary>Should be called prior to a logout to ensure that we don't have a default user set.</summary>
        private void ClearSavedUserData()
        {
            // Needs a logged-in user because the key is built from the user name's hash, in the
            // same format GetSavedLicenseID reads.
            if (mModel.User != null)
            {
                // Deleting the value makes GetSavedLicenseID return null for this user until a new
                // value is written.
                Registry.Shared.DeleteValue($"{RegistryFolder}/User{mModel.User.UserName.GetHashCode()}/SelectedLicense");
            }
        }

        private void CleanupOnLogout()
        {
            // Only the controller's project state is cleared here; OnCloudLogoutCommand calls this
            // before starting the logout.
            mController.ClearProject();
        }

        #region IProjectTool implementation
        /// <summary>Tells a tool that has been docked to become its selected contents.</summary>
        public void OpenTool(IProject project)
        {
            // IsProjectOpen becomes true only for a source-control project that is not yet bound
            // (ContentCentralId is null), which is the state in which binding applies.
            var p = project as ISourceControlProject;
            Model.IsProjectOpen = p != null && p.ContentCentralId == null;
            // The model flag is updated even when the pane is hidden, but the network lookup runs
            // only when the pane is visible.
            if (!Visible)
            {
                return;
            }

            SetProjectInfo(p);
        }

        /// <summary>Tells a tool that has been docked to clean up as its selected contents.</summary>
        public void CloseTool()
        {
            // The flag is reset first, and the controller is checked because CloseTool can be
            // called before OnInitialized has created it.
            Model.IsProjectOpen = false;
            if (mController == null)
            {
                return;
            }

            // Clearing the controller's project keeps the pane from showing the closed project's
            // remote data.
            mController.ClearProject();
        }
        #endregion

        /// <summary>Sets project information incase its not already being watched.</summary>
        public void SetProjectInfo()
        {
            // Re-reads the editor's current project; the bind handler calls this after a
            // successful bind so the new binding gets looked up.
            ISourceControlProject project = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
            SetProjectInfo(project);
        }

        private void SetProjectInfo(ISourceControlProject project)
        {
            // Skips the lookup for a missing project, an unbound project, or one whose ID is
            // already the selected project. For example, SelectedProject.Id 42 with
            // ContentCentralId 42 returns at once, avoiding a repeated lookup.
            if (project == null || project.ContentCentralId == null || (mModel.SelectedProject != null && mModel.SelectedProject.Id == (int)project.ContentCentralId))
            {
                return;
            }

            // The progress dialog needs a Win32 owner; if getting one throws, owner stays null and
            // the lookup is skipped below.
            IWin32Window owner = null;
            try
            {
                owner = WpfIntegration.GetWin32Window(this);
            }
            catch { }
#pragma warning disable 0219, 0168
            Exception error = null;
#pragma warning restore 0219, 0168

            if (owner == null)
            {
                return;
            }

            // The using block disposes the dialog after Run returns, once the background job has
            // finished or been cancelled.
            using (var progDB = new ThreadProgressDialog())
            {
                progDB.InitLocalizedStrings();
                progDB.Text = S.Get(24, "Getting project information...");
                // Cancelling aborts the background thread, which may be blocked in Wait() on the
                // lookup.
                progDB.AbortBackgroundThreadOnCancel = true;

                progDB.BackgroundJob += (object sender, EventArgs args) =>
                {
                    try
                    {
                        // Wait() blocks the dialog's background thread, not the UI thread; the
                        // catch keeps exceptions from escaping the job.
                        mController.LookupProject((int)project.ContentCentralId).Wait();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                };
                progDB.Run(owner);
            }
        }

        /// <summary>
        /// Each command is matched by its type in this order; the first match handles it, and
        /// anything unmatched falls through to the base pane.
        /// </summary>
        public override bool OnCommand(CommandContext cc)
        {
            if (cc.Command is BindProjectToCloudCommand)
            {
                return OnBindProjectToCloudCommand(cc);
            }
            if (cc.Command is UnbindProjectFromCloudCommand)
            {
                return OnUnbindProjectFromCloudCommand(cc);
            }

            if (cc.Command is ImportProjectFromCloudCommand)
            {
                return OnImportProjectFromCloudCommand(cc);
            }

            if (cc.Command is CloudLogoutCommand)
            {
                return OnCloudLogoutCommand(cc);
            }

            if (cc.Command is MenuCloudBuildProjectCommand)
            {
                return OnMenuCloudBuildProjectCommand(cc);
            }

            if (cc.Command is CloudPushCommand)
            {
                return OnCloudPushCommand(cc);
            }

            if (cc.Command is CloudRefreshCommand)
            {
                return OnCloudRefreshCommand(cc);
            }

            if (cc.Command is CloudPortalCommand)
            {
                return OnCloudPortalCommand(cc);
            }
            return base.OnCommand(cc);
        }

        private bool OnBindProjectToCloudCommand(CommandContext cc)
        {
            // The current project and editor are read before the update check because both the
            // enabled state and the action need them.
            var project = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
            var editor = Application.Shared.PrimaryMdiEditor;
            if (cc.InUpdate)
            {
                // Binding is offered only to a logged-in user with an open source-control project
                // that has no ContentCentralId yet.
                cc.Enabled = mModel?.User != null && editor != null && project != null && !project.ContentCentralId.HasValue && mController != null;
                return true;
            }

            // The action needs the network; with no connection the handler reports the problem and
            // returns false.
            if (!NetworkHelpers.IsConnectedToInternet())
            {
                UA.ReportException(S.Get(25, "No internet connection detected. You must have an active internet connection to connect to TorbeTra Central."));
                return false;
            }

            // With a source control provider the project file is checked out first, and cancelling
            // the checkout stops the bind while still reporting the command handled.
            ISourceControlProvider scprovider = project.SourceControlProvider;
            if (scprovider != null)
            {
                if (Application.Shared.PrimaryMdiEditor.TryCheckOut(project.SourceUrl.ToUrlList(), CheckOutAction.Automatic) == DialogAllResult.Cancel)
                {
                    return true;
                }
            }
            else if (FileSystem.Shared.IsReadOnly(project.SourceUrl))
            {
                // Without a provider, a read-only project file is made writable only after the
                // user agrees; declining stops the bind.
                if (!UA.ConfirmYesNo(S.Get(26, "The Flare project file is marked 'read only' and needs to be made writable to be able to proceed with the operation.\n\nDo you want to make the file writable?")))
                {
                    return true;
                }
                FileSystem.Shared.TrySetReadOnly(project.SourceUrl, false);
            }

            // Stays true for non-Git projects, so only Git projects can be stopped at the branch
            // check.
            var checkBackToMaster = true;
            if (scprovider != null && scprovider.IsGit)
            {
                // This is set to true if the branch is on master (and is not behind) or the user wants the branch to be forced there
                // Otherwise, it will be set false
                checkBackToMaster
                    = (bool)scprovider.GetType().GetMethod("VerifyMasterWithUI")
                        .Invoke(scprovider, new object[] { DraneMexConstants.TorbeTraCentralRemoteName, true }); 
            }

            if (checkBackToMaster)
            {
                IWin32Window owner = WpfIntegration.GetWin32Window(this);
                // The controller can return null here, which ends the bind with a "not bound"
                // message.
                BindProjectModel model = mController.GetBindProjectModel(owner, project);

                if (model != null)
                {
                    //Ask the user first to verify that he really wants to bind the project
                    var view = new BindProjectWindow() { Controller = mController, Model = model, Owner = System.Windows.Application.Current.MainWindow };
                    // ShowDialog returns a nullable bool; only an explicit true proceeds, while
                    // false or null reports that the project was not bound.
                    var result = view.ShowDialog();
                    if (result.HasValue && result.Value)
                    {
                        var bindResult = mController.BindProject(Application.Shared.PrimaryMdiEditor, project, model);
                        // WasBound is nullable; only a definite true counts as success, and
                        // otherwise the error fields are checked.
                        if (bindResult.WasBound != null && bindResult.WasBound.Value)
                        {
                            // The message depends on the provider. With none,
                            // BindRepoToProjectAsync is started without awaiting, so the
                            // confirmation can appear before it finishes. With Git the plain
                            // success message is shown, and with any other provider the user is
                            // warned that only pushing is possible.
                            if (scprovider == null)
                            {
                                mController.BindRepoToProjectAsync(editor, project);
                                UA.ConfirmOK(S.Get(27, "Bind Successful"));
                            }
                            else if (scprovider != null && scprovider.IsGit)
                            {
                                UA.ConfirmOK(S.Get(28, "Bind Successful"));
                            }
                            else
                            {
                                UA.ConfirmOK(S.Get(29, "Bind successful.\nThe project is bound to another source control provider. You can only push files to TorbeTra Central."));
                            }
                            // Looks up the newly bound project so the pane shows it without
                            // waiting for another tool event.
                            SetProjectInfo();
                        }
                        else if ((bindResult.Errors != null) || (bindResult.Error != null))
                        {
                            // A single Error takes precedence over the Errors list when both are
                            // set.
                            if (bindResult.Error != null)
                            {
                                // A ThreadAbortException is reported as a cancelled bind rather
                                // than by its message.
                                if (bindResult.Error is System.Threading.ThreadAbortException)
                                {
                                    UA.ConfirmOK(S.Get(102, "Unable to bind project: Binding has been cancelled."));
                                }
                                else
                                {
                                    UA.ConfirmOK(S.Get(88, "Unable to bind project: ") + bindResult.Error.Message);
                                }
                            }
                            else
                            {
                                // Joins the errors one per line after a leading newline. For
                                // example, errors "A" and "B" append "\nA\nB\n" to the prefix
                                // text.
                                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                                sb.AppendLine();
                                foreach (Exception ex in bindResult.Errors)
                                {
                                    sb.AppendLine($"{ex.Message}");
                                }
                                UA.ConfirmOK(S.Get(89, "Unable to bind project: ") + sb.ToString());
                            }
                        }
                    }
                    else
                    {
                        UA.ConfirmOK(S.Get(30, "Project not bound"));
                    }
                }
                else
                {
                    UA.ConfirmOK(S.Get(31, "Project not bound"));
                }
            }
            return true;
        }

        private bool OnUnbindProjectFromCloudCommand(CommandContext cc)
        {
            var project = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
            var editor = Application.Shared.PrimaryMdiEditor;
            if (cc.InUpdate)
            {
                // Visible and Enabled get the same value, so the command is hidden whenever the
                // project is not bound or no user is logged in.
                cc.Visible = (cc.Enabled = (mModel?.User != null && editor != null && project != null && project.ContentCentralId.HasValue && mController != null));
                return true;
            }

            // Holds the editor's provider as IDistributedProvider, or null when the provider is
            // not distributed; despite its name it says nothing about branches.
            var isMaster = editor.SourceControlProvider as IDistributedProvider;
            var isRemoved = false;
            var isSuccessful = true;
            // With exactly one remote, the general unbind command runs without this handler's
            // confirmation, and none of the steps below run.
            if (isMaster != null && isMaster.Remotes.Count == 1)
            {
                new ProjectUnbindFromSourceControlCommand().Execute(this);
                isRemoved = true;
            }
            else if (!isRemoved && !UA.ConfirmOKCancel(S.Get(80, "Remove TorbeTra Central project binding? This will not impact other source control bindings/remotes.")))
            {
                //Confirmation was not given to unbind from central
            }
            else
            {
                // Remove TorbeTra Central Remote (this method does that)
                if (isMaster != null && isMaster.Remotes != null && isMaster.Remotes.Count > 1)
                {
                    // Removes only the cloud remote, and only if it is present, leaving the other
                    // remotes bound.
                    var scpMaster = Application.Shared.PrimaryMdiEditor.SourceControlProvider as IDistributedProvider;
                    if (scpMaster.Remotes.ContainsKey(DraneMexConstants.TorbeTraCentralRemoteName))
                    {
                        scpMaster.RemoveRemote(DraneMexConstants.TorbeTraCentralRemoteName);
                    }
                }
                else if (editor.CloudProvider != null)
                {
                    // Without a distributed provider that has several remotes, a separate cloud
                    // provider is torn down by removing its .gitignore file and .git folder from
                    // its working folder.
                    var dir = (editor.CloudProvider as ISourceControlProvider).WorkingFolder;
                    var file = dir.AddFile(".gitignore");
                    var gitDir = dir.AddFolder(".git");

                    // The empty using block disposes the cloud provider before its files are
                    // deleted.
                    using (editor.CloudProvider as ISourceControlProvider) { }

                    if (file.DoesFileExist())
                    {
                        FileSystem.Shared.DeleteFile(file);
                    }
                    if (gitDir.DoesDirectoryExist())
                    {
                        // A failure to delete the .git folder is ignored, so the unbind still
                        // finishes and the provider is cleared.
                        try
                        {
                            FileSystem.Shared.DeleteFolder(gitDir);
                        }
                        catch (Exception) { }
                    }
                    editor.CloudProvider = null;
                }
                if (isSuccessful)
                {
                    // The project file is checked out, the binding removed and saved, then checked
                    // in with a fixed message, so the change is committed whenever a provider
                    // exists.
                    if (editor.SourceControlProvider != null)
                    {
                        editor.SourceControlProvider.CheckOut(project.SourceUrl.ToUrlList());
                    }
                    // Update model
                    project.RemoveCentralBinding();
                    project.Save();

                    if (editor.SourceControlProvider != null)
                    {
                        editor.SourceControlProvider.CheckIn(project.SourceUrl.ToUrlList(), "Automatic check-in.");
                    }
                    // Update UI
                    mController.ClearProject();
                }
            }
            return true;
        }

        private bool OnImportProjectFromCloudCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                // Importing only needs a logged-in user, not an open project.
                cc.Enabled = mModel != null && mModel.User != null;
                return true;
            }

            if (!NetworkHelpers.IsConnectedToInternet())
            {
                UA.ReportException(S.Get(32, "No internet connection detected. You must have an active internet connection to connect to TorbeTra Central."));
                return false;
            }

            System.Windows.Forms.IWin32Window owner = WpfIntegration.GetWin32Window(this);

            //Get all of the needed information first
            List<LicenseSimpleModel> licenses = null;
            // Keyed by license ID or project ID, these caches are filled on the background thread
            // and then passed to ImportProjectWindow; ConcurrentDictionary makes writes from that
            // thread and later reads on the UI thread consistent.
            var licensePermissionsCache = new ConcurrentDictionary<int, List<PermissionModel>>();
            var projectCache = new ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>>();
            var projectPermissionsCache = new ConcurrentDictionary<int, List<PermissionModel>>();
            using (var progDB = new ThreadProgressDialog())
            {
                progDB.InitLocalizedStrings();
                progDB.Text = S.Get(33, "Downloading TorbeTra Central Data...");

                progDB.BackgroundJob += (object sender, EventArgs args) =>
                {
                    // Requests run one after another with Wait(). With N licenses holding M
                    // projects each, this makes 1 + 2N + N·M calls; null results are skipped, and
                    // TryAdd keeps the first entry for a duplicate key.
                    Task<List<LicenseSimpleModel>> t1 = mController.GetUserLicenses(true);
                    t1.Wait();
                    licenses = t1.Result;
                    foreach (var license in licenses)
                    {
                        Task<List<PermissionModel>> t2 = mController.GetUserPermissionsForLicense(license.Id);
                        t2.Wait();
                        var l = t2.Result;
                        if (l != null)
                        {
                            licensePermissionsCache.TryAdd(license.Id, l);
                        }

                        Task<List<ProjectSimplifiedWithTeamAndUserModel>> t3 = mController.GetUserProjects(license.Id);
                        t3.Wait();
                        var projects = t3.Result;
                        if (projects != null)
                        {
                            projectCache.TryAdd(license.Id, projects);
                            foreach (var project in projects)
                            {
                                Task<List<PermissionModel>> t4 = mController.GetUserPermissionsForProject(project.Id);
                                t4.Wait();
                                var l2 = t4.Result;
                                if (l2 != null)
                                {
                                    projectPermissionsCache.TryAdd(project.Id, l2);
                                }
                            }
                        }
                    }
                };
                // Any result other than OK, for example a cancel, ends the import with false
                // before any window opens.
                if (progDB.Run(owner) != DialogResult.OK)
                {
                    return false;
                }
            }

            // The import model is built on the UI thread once the job is done, so licenses is
            // final when read here.
            ImportDraneMexModel model = new ImportDraneMexModel();
            model.User = mModel.User;
            if (licenses != null)
            {
                // Licenses are sorted by KeyLabel in ascending order; when the job left licenses
                // null, UserLicenses is not set.
                licenses = licenses.OrderBy(l => l.KeyLabel).ToList();
                model.UserLicenses = new ObservableCollection<LicenseSimpleModel>(licenses);
            }

            //Get the selected folder
            string currentFolder = Registry.Shared.GetAttributeString(RegistryFolder + "/ImportPath");

            // These values are set on the ImportProjectWindow type itself before the instance is
            // created, so they are shared by every import window.
            ImportProjectWindow.ImportProjectModel.DraneMexModel = model;

            ImportProjectWindow.ImportProjectModel.SelectedFolder = currentFolder;
            ImportProjectWindow.CloudController = mController;

            // The dialog is modal; its result is not read, so the handler reports the command
            // handled however the window closes.
            new ImportProjectWindow()
            {
                RegistryRoot = RegistryFolder,
                Owner = System.Windows.Application.Current.MainWindow,
                LicensePermissionsCache = licensePermissionsCache,
                ProjectPermissionsCache = projectPermissionsCache,
                ProjectCache = projectCache
            }.ShowDialog();
            return true;
        }

        private bool OnCloudLogoutCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                // Logging out is offered only while a user is logged in.
                cc.Enabled = mModel != null && mModel.User != null;
                return true;
            }

            // Project state is cleared before LogoutAsync is started, and LogoutAsync is not
            // awaited, so the handler returns before the logout finishes.
            CleanupOnLogout();

            mController.LogoutAsync();
            return true;
        }

        private bool OnMenuCloudBuildProjectCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                cc.Enabled = true;
                return true;
            }

            return true;
        }

        private bool OnCloudPushCommand(CommandContext cc)
        {
            // The cloud provider and project are read before the update check; cso may be replaced
            // below once a provider has been set up.
            IDistributedProvider cso = Application.Shared.PrimaryMdiEditor.CloudProvider;
            var proj = Application.Shared.PrimaryMdiEditor.GetCurrentProject() as ISourceControlProject;
            var editor = Application.Shared.PrimaryMdiEditor;
            if (cc.InUpdate)
            {
                // Comparing with == true makes a null project or a null ContentCentralId count as
                // disabled.
                cc.Enabled = (mModel?.User != null && mController != null && proj?.ContentCentralId.HasValue==true);
                return true;
            }

            if (!NetworkHelpers.IsConnectedToInternet())
            {
                UA.ReportException(S.Get(34, "No internet connection detected. You must have an active internet connection to connect to TorbeTra Central."));
                return false;
            }

            if (cso == null)
            {
                // Provider is null when the controller does not implement IDraneMexProvider. Pull
                // permission decides whether setup goes on, while push permission picks the
                // message when it does not.
                var canPull = Provider.CanPullFromRemote(RootEditor, proj.ContentCentralId);
                var canPush = Provider.CanPushToRemote(RootEditor, proj.ContentCentralId);
                if (canPull == CloudPermissionStatus.Granted)
                {
                    // Hack: Branch setup
                    if (Application.Shared.PrimaryMdiEditor.SourceControlProvider.IsGit)
                    {
                        // Remote setup runs on its own thread, and Join blocks the UI thread until
                        // it finishes, so the provider checks below see its result.
                        Thread t1 = new Thread(()=>
                            {
                                Controller.InitRemoteIfBoundAndMissingAsync(proj.ContentCentralId).Wait();
                            });
                        t1.Start();
                        t1.Join();
                        
                        // A cloud-based distributed provider becomes cso, so its working folder is
                        // used when authentication is saved.
                        if (((IDistributedProvider)Application.Shared.PrimaryMdiEditor.SourceControlProvider).CloudBased)
                        {
                            // When attaching the cloud-based system, set it as the local provider as well
                            // To allow for fetching of the local url
                            cso = (IDistributedProvider)Application.Shared.PrimaryMdiEditor.SourceControlProvider;
                        }
                    }
                    else
                    {
                        // Normally, a repository is attached to a source control project when it is bound to
                        // a RC project.  However, before the release of 2.2, we had a bub in which these two 
                        // important actions took us compeletely seperate pathways...  Basically, if an existing 
                        // project was bound to a Flare project, we would download the Flare project, copy local 
                        // files over and then push, which basically emulated a binding operation.

                        // Since binding now always attaches a repository to a source control, this bug was fixed 
                        // (same emulated effect is still there; upload, copy local files over, and push).  To 
                        // cover this, we still need to make sure that we attach a local repo to the Flare project
                        // here).  Since binding games in with a git repo in lieu of a database, we will still 
                        // require this code to separate out these two paths in the code.

                        // The correct solution would be to consolidate the binding code so that repository 
                        // attachment is handled by the binding (not the push, as it is now). This is avaiable 
                        // for backlog prioritization.

                        Thread t1 = new Thread(()=>
                            {
                               // The lambda writes cso and the editor's CloudProvider, and Join
                               // makes sure both are set before cso is read after this block.
                               Task<IDistributedProvider> t = Controller.InitDatabaseAndAssignWorkdirAsync(this, proj.ContentCentralId.Value, proj.SourceUrl.ToBaseUrl());
                               t.Wait();
                               cso = Application.Shared.PrimaryMdiEditor.CloudProvider = t.Result;
                            });
                        t1.Start();
                        t1.Join();
                    }
                }
                else
                {
                    string msg = string.Empty;
                    // For example, pull not granted and push returning ProjectArchived reports the
                    // archived message; any status not listed shows nothing, and the push still
                    // returns false.
                    switch (canPush)
                    {
                        case CloudPermissionStatus.ProjectDeleted:
                            msg = S.Get(106, "Unable to push. The project on TorbeTra Central has been deleted.");
                            break;
                        case CloudPermissionStatus.ProjectArchived:
                            msg = S.Get(105, "Unable to push. The project on TorbeTra Central has been archived.");
                            break;
                        case CloudPermissionStatus.ProjectLocked:
                            msg = S.Get(104, "You do not have permission to push (upload) files to this TorbeTra Central project.");
                            break;
                        case CloudPermissionStatus.ProjectNoPermission:
                            msg = S.Get(103, "You do not have permission to push (upload) files to this TorbeTra Central license.");
                            break;
                        case CloudPermissionStatus.LicenseExpired:
                            msg = S.Get(41, "Your TorbeTra Central license has expired. Please contact Sales at +1-555-0100 Option 1 or email: sales@vendor.example");
                            break;
                        case CloudPermissionStatus.TeamDeleted:
                            msg = S.Get(108, "You do not have permission to push (upload) files to this TorbeTra Central project.");
                            break;
                        case CloudPermissionStatus.TeamLocked:
                            msg = S.Get(107, "Unable to push. The project on TorbeTra Central has been locked.");
                            break;
                        default:
                            msg = string.Empty;
                            break;
                    }
                    if (!string.IsNullOrEmpty(msg))
                    {
                        UA.ReportException(msg);
                    }
                    return false;
                }
            }
            // Prefers the cloud provider, falling back to the editor's provider;
            // SaveAuthentication gets null when neither exists.
            var gitProvider = cso != null ? cso as ISourceControlProvider : Application.Shared.PrimaryMdiEditor.SourceControlProvider;
            Provider.SaveAuthentication(gitProvider != null ? gitProvider.WorkingFolder : null);
                
            // Distributed providers use the general push command. Otherwise dirty editors are
            // saved first, and nothing is synced if saving does not succeed.
            if (Application.Shared.PrimaryMdiEditor.SourceControlProvider is IDistributedProvider)
            {
                new FileSourceControlPushCommand().Execute(this);
            }
            else if (Application.Shared.PrimaryMdiEditor.SaveDirtyContainedEditors(true, false))
            {
                // CloudSync is looked up by name, and exceptions from it are reported.
                var m = cso.GetType().GetMethod("CloudSync");
                try
                {
                    // Exceptions thrown through reflection arrive wrapped, so the inner
                    // exception's message is reported when there is one.
                    m.Invoke(cso, null);
                }
                catch (Exception e) { UA.ReportException((e.InnerException ?? e).Message); }
            }
            return true;
        }

        private bool OnCloudRefreshCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                // Refresh is disabled while mIsRefreshingData is set, which prevents a second
                // refresh from starting during the first.
                cc.Enabled = mController != null && mModel != null && mModel.User != null && !mIsRefreshingData;
                return true;
            }

            if (!NetworkHelpers.IsConnectedToInternet())
            {
                UA.ReportException(S.Get(42, "No internet connection detected. You must have an active internet connection to connect to TorbeTra Central."));
                return false;
            }

            // The flag is set before the dialog opens and cleared after it closes, covering the
            // whole refresh.
            mIsRefreshingData = true;
            IWin32Window owner = WpfIntegration.GetWin32Window(this);
            using (var progDB = new ThreadProgressDialog())
            {
                progDB.InitLocalizedStrings();
                progDB.Text = S.Get(43, "Refreshing...");
                // The progress dialog appears at once instead of after a delay.
                progDB.DelayVisibility = false;
                progDB.BackgroundJob += (object sender, EventArgs args) =>
                {
                    // Wait() blocks the dialog's background thread until the controller's Refresh
                    // task completes.
                    mController.Refresh().Wait();
                };
                progDB.Run(owner);
            }
            // Refocuses the pane after the modal dialog closes.
            SelectPrimary();

            mIsRefreshingData = false;
            return true;
        }

        private bool OnCloudPortalCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                // The portal can only be opened once the controller knows its server.
                cc.Enabled = mController != null && mController.Server != null;
                return true;
            }

            if (!NetworkHelpers.IsConnectedToInternet())
            {
                UA.ReportException(S.Get(44, "No internet connection detected. You must have an active internet connection to connect to TorbeTra Central."));
                return false;
            }

            // The portal path goes to Process.Start, so the shell opens it with its default
            // handler.
            Process.Start(mController.Server.PortalPath);
            return true;
        }
    }
}

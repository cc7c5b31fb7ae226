/*
 * Project selection dialog that, while it is being constructed, downloads the current license's
 * permissions, its projects and each project's permissions. It stores them in concurrent
 * dictionaries keyed by license or project id. The download runs inside a progress dialog.
 * Changing the selected project fills any missing permissions entry on demand. The controller is
 * found lazily through the primary editor, and every path that needs it returns early when none is
 * found.
 */
#region

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Models.Permissions;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudKit;
using TELTATRO.WpfKit;
using Application = TELTATRO.AppKit.Application;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public partial class SelectProjectWindow : WpfDialog
	{
		#region Members

		private SelectProjectModel _model;
		private DraneMexController dranemexController;

		#endregion

		#region Properties

		/// <summary>
		/// Resolved on first use and cached only when the primary editor's root editor provides a
		/// DraneMexController; otherwise null is returned and the lookup repeats on the next
		/// access.
		/// </summary>
		public DraneMexController DraneMexController
		{
			get
			{
				if (dranemexController == null)
				{
					if (Application.Shared.PrimaryEditor.MainRootEditor is IDraneMexServiceProvider shared)
					{
						dranemexController = shared.DraneMexProvider as DraneMexController;
					}
				}
				return dranemexController;
			}
		}

		/// <summary>
		/// Gets or sets the license permissions cache.
		/// </summary>
		/// <value>
		/// The license permissions cache.
		/// </value>
		public ConcurrentDictionary<int, List<PermissionModel>> LicensePermissionsCache { get; set; }

		/// <summary>
		/// Gets or sets the project cache.
		/// </summary>
		/// <value>
		/// The project cache.
		/// </value>
		public ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>> ProjectCache { get; set; }

		/// <summary>
		/// Gets or sets the license permissions with project cache.
		/// </summary>
		/// <value>
		/// The license permissions for project cache.
		/// </value>
		public ConcurrentDictionary<int, List<PermissionModel>> ProjectPermissionsCache { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// The model is filled before it becomes the DataContext and before InitializeComponent
		/// builds the controls.
		/// </summary>
		public SelectProjectWindow(SelectProjectModel model)
		{
			_model = model;
			InitSelectModel();
			DataContext = _model;
			InitializeComponent();
		}

		private void InitSelectModel()
		{
			// The caches are created before the controller check, so they exist even on the early
			// return.
			LicensePermissionsCache = new ConcurrentDictionary<int, List<PermissionModel>>();
			ProjectCache = new ConcurrentDictionary<int, List<ProjectSimplifiedWithTeamAndUserModel>>();
			ProjectPermissionsCache = new ConcurrentDictionary<int, List<PermissionModel>>();

			if (DraneMexController == null)
			{
				return;
			}

			// The job waits on each task in turn: license permissions, then projects, then one
			// permissions request per project, so three projects mean five requests.
			using( ThreadProgressDialog cpd = new ThreadProgressDialog() )
			{
				cpd.InitLocalizedStrings();
				cpd.Text = S.Get(47, "Downloading Flare Online Data...");
				cpd.BackgroundJob += (sender, args) =>
				{
					int licenseId = DraneMexController.DraneMexModel.License.Id;

					var t1 = DraneMexController.GetUserPermissionsForLicense(licenseId);
					t1.Wait();
					List<PermissionModel> licensePermissions = t1.Result;
					if (licensePermissions != null)
					{
						LicensePermissionsCache.TryAdd(licenseId, licensePermissions);
					}

					var t2 = DraneMexController.GetUserProjects(licenseId);
					t2.Wait();
					List<ProjectSimplifiedWithTeamAndUserModel> projects = t2.Result;

					if (projects != null)
					{
						// Null results are never cached; TryAdd keeps any entry already present
						// under the same key.
						ProjectCache.TryAdd(licenseId, projects);
						foreach (ProjectSimplifiedWithTeamAndUserModel p in projects)
						{
							var t3 = DraneMexController.GetUserPermissionsForProject(p.Id);
							t3.Wait();
							List<PermissionModel> licensesPermissionsForProject = t3.Result;
							if (licensesPermissionsForProject != null)
							{
								ProjectPermissionsCache.TryAdd(p.Id, licensesPermissionsForProject);
							}
						}
					}
				};

				// Any result other than OK, such as a cancel, closes this window with a false
				// result once it is shown.
				if (cpd.Run(Application.Shared.PrimaryEditor) != System.Windows.Forms.DialogResult.OK)
				{
					// WPF allows DialogResult to be set only once the window is shown as a dialog,
					// so the false result waits for Loaded.
					Loaded += (sender, args) => DialogResult = false;
				}
			}

			// Runs whether or not the download succeeded, and preselects the controller's license
			// in the model.
			_model.SelectedLicense = DraneMexController.DraneMexModel.License;
		}

		#endregion

		protected override void InitializeStrings()
		{
			base.InitializeStrings();

			OkButton.Content = S.Get(48, "OK");
			CancelButton.Content = S.Get(49, "Cancel");
		}

		private async void mProject_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if (DraneMexController == null)
			{
				return;
			}

			List<PermissionModel> projectPermissions = null;

			if (_model.SelectedProject != null)
			{
				int projectId = _model.SelectedProject.Id;
				// A cache hit skips the download, and a null selection does nothing. Null
				// downloads stay uncached, so selecting that project again retries.
				if (!ProjectPermissionsCache.TryGetValue(projectId, out projectPermissions))
				{
					// There are no permissions in the cache for this project, download them
					projectPermissions = await DraneMexController.GetUserPermissionsForProject(projectId);
					if (projectPermissions != null)
					{
						ProjectPermissionsCache.TryAdd(projectId, projectPermissions);
					}
				}
			}
		}

		private void OkButton_Click( object sender, RoutedEventArgs e )
		{
			// Closes the dialog, so ShowDialog returns true.
			DialogResult = true;
		}
	}
}

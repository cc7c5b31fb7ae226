/*
 * Holds the bindable state of the project selection dialog: the user's license and project
 * collections, the selected item of each, and two localized labels. Each setter raises
 * PropertyChanged only when the new value differs under !=, so reassigning the same object raises
 * nothing.
 */
#region

using System.Collections.ObjectModel;
using TELTATRO.CloudApiKit.Models.License;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class SelectProjectModel : PropertyChangedBase
	{
		#region Property values

		private ObservableCollection<LicenseSimpleModel> mUserLicenses;
		private ProjectSimplifiedWithTeamAndUserModel mSelectedProject;
		private LicenseSimpleModel mSelectedLicense;
		private ObservableCollection<ProjectSimplifiedWithTeamAndUserModel> mUserProjects;

		#endregion

		#region - Properties -

		public string MyLicensesString => S.Get(78, "My Licenses:");

		public string MyProjectsString => S.Get(79, "My Projects:");

		/// <summary>
		/// SelectProjectWindow reads this when the selection changes, to load that project's
		/// permissions.
		/// </summary>
		public ProjectSimplifiedWithTeamAndUserModel SelectedProject
		{
			get => mSelectedProject;
			set
			{
				if (mSelectedProject != value)
				{
					mSelectedProject = value;
					OnPropertyChanged("SelectedProject");
				}
			}
		}

		/// <summary>User's licenses</summary>
		public ObservableCollection<LicenseSimpleModel> UserLicenses
		{
			get => mUserLicenses;
			set
			{
				// Replacing the collection notifies UserLicenses; items added to the existing
				// collection notify through ObservableCollection itself instead.
				if (mUserLicenses != value)
				{
					mUserLicenses = value;
					OnPropertyChanged("UserLicenses");
				}
			}
		}

		/// <summary>User's projects</summary>
		public ObservableCollection<ProjectSimplifiedWithTeamAndUserModel> UserProjects
		{
			get => mUserProjects;
			set
			{
				if (mUserProjects != value)
				{
					mUserProjects = value;
					OnPropertyChanged("UserProjects");
				}
			}
		}

		/// <summary>
		/// SelectProjectWindow sets this to the controller's current license after its download
		/// step.
		/// </summary>
		public LicenseSimpleModel SelectedLicense
		{
			get => mSelectedLicense;
			set
			{
				if (mSelectedLicense != value)
				{
					mSelectedLicense = value;
					OnPropertyChanged("SelectedLicense");
				}
			}
		}

		#endregion
	}
}

/*
 * Fills in the group header and field labels of the project properties panel from S.Get calls once
 * the XAML-defined components exist.
 */
using System.Windows.Controls;

namespace TELTATRO.CloudWpfKit {
  public partial class ProjectPropertiesControl : UserControl {
    #region Constructors
    public ProjectPropertiesControl() {
      InitializeComponent();
      // InitializeStrings must run after InitializeComponent, which creates the named labels it
      // writes to.
      InitializeStrings();
    }

    private void InitializeStrings() {
      ProjectPropertiesGroup.Header = S.Get(65, "Project Properties");
      CreatedLabel.Content = S.Get(66, "Created On");
      LastModifiedLabel.Content = S.Get(67, "Last Modified");
      TotalProjectSizeLabel.Content = S.Get(68, "Project Size");
      TopicFilesCountLabel.Content = S.Get(69, "Topic Files");
      ResourceFilesCountLabel.Content = S.Get(70, "Resource Files");
      ProjectFilesCountLabel.Content = S.Get(71, "Project Files");
      BuildsFileSizeLabel.Content = S.Get(72, "Builds Disk Usage");
      TotalStoredBuildsLabel.Content = S.Get(73, "Stored Builds Count");
      TotalLiveBuildsLabel.Content = S.Get(74, "Live Builds Count");
      NameLabel.Content = S.Get(75, "Name");
      DescriptionLabel.Content = S.Get(76, "Description");
      LicenseLabel.Content = S.Get(77, "License");
    }
    #endregion
  }
}

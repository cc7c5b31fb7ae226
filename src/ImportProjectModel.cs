/*
 * Holds the state behind the import-project dialog: caption texts, the folder and project file the
 * user picks, and flags that switch the Import and Open actions and the warning messages on or
 * off. Setters store the value and raise a change notification so bound views refresh. Picking a
 * folder or project file also recomputes the matching enable flag from what exists on disk. The
 * constructor seeds the list of destination folders from a string list stored in the shared
 * registry.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit {
  public class ImportProjectModel : PropertyChangedBase {
    public string DualBoundMessage {
      // Each caption property calls S.Get with a number and an English text on every read, and
      // none raises a change notification.
      get { return S.Get(56, "Your project is currently bound to another source control provider. Please import your project from your current provider."); }
    }
    public string ImportBlockedMessage {
      get { return S.Get(57, "Your permissions do not allow you to download this project. Please consult your TorbeTra Central administrator."); }
    }
    public string OKString {
      get { return S.Get(58, "OK"); }
    }
    public string CancelString {
      get { return S.Get(59, "Cancel"); }
    }
    public string MyProjectsString {
      get { return S.Get(60, "My Projects:"); }
    }
    public string DestinationFolderString {
      get { return S.Get(61, "Destination folder:"); }
    }
    public string MyLicensesString {
      get { return S.Get(62, "My Licenses:"); }
    }
    public string SelectProjectString {
      get { return S.Get(63, "Select project file:"); }
    }
    public string FinishString {
      get { return S.Get(64, "Finish"); }
    }

    #region Fields
    /// <summary>
    /// Both selections start as empty strings rather than null, so bindings and the File and
    /// Directory checks never see null at first.
    /// </summary>
    string mSelectedFolder = string.Empty;
    string mSelectedProjectFile = string.Empty;
    ImportDraneMexModel mWrappedModel;
    ProgressModel mProgress;
    UIElement mCurrent;
    bool mEnableImport;
    bool mEnableOpen;
    bool mDualBoundProject;
    bool mImportBlocked;
    #endregion
    #region Properties
    public UIElement CurrentPane {
      get { return mCurrent; }
      set { mCurrent = value; OnPropertyChanged("CurrentPane"); }
    }
    public ImportDraneMexModel DraneMexModel {
      get { return mWrappedModel; }
      set { mWrappedModel = value; OnPropertyChanged("DraneMexModel"); }
    }
    public ProgressModel Progress {
      get { return mProgress; }
      set { mProgress = value; OnPropertyChanged("Progress"); }
    }
    /// <summary>
    /// The collection object is created once and never replaced; only its contents change, so views
    /// stay bound to the same instance.
    /// </summary>
    public ObservableCollection<string> ImportFolders { get; } = new ObservableCollection<string>();
    public string SelectedFolder {
      get { return mSelectedFolder; }
      set { mSelectedFolder = value; OnPropertyChanged("SelectedFolder");
        // Import is allowed only when the folder exists and neither warning is shown. For example,
        // an existing folder while ShowDualBoundMessage is true gives false. The flags are read at
        // the moment the folder is set, so set them before the folder.
        EnableImport = Directory.Exists(value) && !ShowDualBoundMessage && !ShowImportBlockedMessage;
      }
    }
    public ObservableCollection<string> FoundProjects { get; } = new ObservableCollection<string>();
    public string SelectedProjectFile {
      get { return mSelectedProjectFile; }
      set { mSelectedProjectFile = value; OnPropertyChanged("SelectedProjectFile");
        // Open is enabled only when the path names an existing file, so the initial empty string
        // yields false.
        EnableOpen = File.Exists(value);
      }
    }
    public bool EnableImport {
      get { return mEnableImport; }
      set { mEnableImport = value; OnPropertyChanged("EnableImport"); }
    }
    public bool EnableOpen {
      get { return mEnableOpen; }
      set { mEnableOpen = value; OnPropertyChanged("EnableOpen"); }
    }
    public bool ShowDualBoundMessage {
      get { return mDualBoundProject; }
      set { mDualBoundProject = value; OnPropertyChanged("ShowDualBoundMessage"); }
    }
    public bool ShowImportBlockedMessage {
      get { return mImportBlocked; }
      set { mImportBlocked = value; OnPropertyChanged("ShowImportBlockedMessage"); }
    }
    #endregion
    #region Constructors
    public ImportProjectModel() {
      // The folders come from a string list kept under a dialog-settings key in the shared
      // registry.
      ImportFolders.AddRange(Registry.Shared.GetStringList(@"DialogSettings/TELTATRO.CatapultGettingStartedKit.SelectProjectFolderDialogPage version.1/Values_sync_attribute_Folder"));
    }
    #endregion
  }
}

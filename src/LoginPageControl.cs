/*
 * Runs the cloud login form shown inside a CloudPaneView. Initialized binds the server list and
 * hides it when there is only one server. Loaded fills the remembered user names and selects a
 * server, preferring the one last stored in the registry. Changing the server reinitializes the
 * pane's controller and stores the choice. A successful login saves the user name and server,
 * clears the fields and refreshes the pane's project info. User names and the server are kept
 * under the pane's RegistryFolder, so the pane must be an ancestor for any of this to happen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELTATRO.CloudKit;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;
using TELTATRO.CloudApiKit.ViewModels;

namespace TELTATRO.CloudWpfKit {
  /// <summary>Interaction logic for LoginPageControl.xaml</summary>
  public partial class LoginPageControl : UserControl {
    /// <summary>
    /// The parent is looked up again on every access and is null when the control is not hosted in
    /// a CloudPaneView, which is why each handler checks it first.
    /// </summary>
    public CloudPaneView ParentPane => this.FindParent<CloudPaneView>();

    #region Constructors
    public LoginPageControl() {
      InitializeComponent();
      InitializeStrings();
    }

    private void InitializeStrings() {
      mUserNameLabel.Content = S.Get(51, "Username");
      mPasswordLabel.Content = S.Get(52, "Password");
      mServerLabel.Content = S.Get(53, "Server");
      mLogin.Content = S.Get(54, "Log In");
    }
    #endregion
    #region Implementation
    void ValidateInput() {
      // Both values are trimmed first, so input made only of spaces keeps Log In disabled.
      mLogin.IsEnabled = !string.IsNullOrEmpty(mUserNameList.Text.Trim()) && !string.IsNullOrEmpty(mPasswordField.Password.Trim());
    }
    void LoadUserList() {
      if (ParentPane == null)
        return;
      var userList = Registry.Shared.GetStringList(ParentPane.RegistryFolder + "/Users");
      if (userList == null || userList.Count == 0)
        return;
      // When nothing is stored, any existing item source is left untouched rather than cleared.
      mUserNameList.ItemsSource = userList;
    }
    void SaveUserList() {
      if (ParentPane == null)
        return;
      var userList = Registry.Shared.GetStringList(ParentPane.RegistryFolder + "/Users");
      if (userList == null)
        userList = new StringList();
      // AddUnique keeps the stored list free of repeats when the same user logs in again.
      userList.AddUnique(mUserNameList.Text.Trim());
      Registry.Shared.SetList(ParentPane.RegistryFolder + "/Users", userList);
    }
    private void UserControl_Initialized(object sender, System.EventArgs e) {
      mServerList.ItemsSource = DraneMexModel.Servers;
      mServerList.DisplayMemberPath = "ApiPath";
      // With a single server there is nothing to choose, so the label and list are hidden and
      // Loaded selects that server directly.
      if (DraneMexModel.Servers.Count == 1) {
        mServerLabel.Visibility = System.Windows.Visibility.Collapsed;
        mServerList.Visibility = System.Windows.Visibility.Collapsed;
      }
    }
    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
      // Stored user names are loaded only once; later visits keep the list that mLogin_Click
      // refreshed.
      if (mUserNameList.ItemsSource == null)
        LoadUserList();
      if (DraneMexModel.Servers.Count == 1)
        mServerList.SelectedValue = DraneMexModel.Servers[0];
      else {
        // Uses the stored server whose ApiPath matches the saved value, falling back to the first
        // server when nothing is saved or nothing matches; with no parent the value is null and
        // the next line picks the first.
        var value = ParentPane == null ? null :
          Registry.Shared.GetAttributeString(ParentPane.RegistryFolder + "/Server") is string target && !string.IsNullOrEmpty(target) ?
          DraneMexModel.Servers.FirstOrDefault(p => p.ApiPath == target) ?? DraneMexModel.Servers[0] : DraneMexModel.Servers[0];
        var selection = value ?? DraneMexModel.Servers[0];
        // Assigning only on change avoids raising SelectionChanged again, which would reinitialize
        // the controller and rewrite the registry.
        if (mServerList.SelectedValue as ServerLocation != selection)
          mServerList.SelectedValue = selection;
      }
      ValidateInput();
    }
    private async void mLogin_Click(object sender, RoutedEventArgs e) {
      if (ParentPane == null)
        return;
      if (!NetworkHelpers.IsNetworkAvailable()) {
        ParentPane.UA.ConfirmOK(S.Get(55, "There is no network connection. Please establish a network connection and try to log in again."));
        return;
      }
      // Disabled during the awaited login so a second click cannot start another. ValidateInput at
      // the end re-enables it, but after a success the cleared fields leave it disabled.
      mLogin.IsEnabled = false;
      if (await ParentPane.Controller.Login(mUserNameList.Text.Trim(), mPasswordField.Password.Trim(), ParentPane.UA)) {
        SaveUserList();
        LoadUserList();
        // The server is stored again only after a successful login, so the next Loaded preselects
        // it.
        Registry.Shared.Set(ParentPane.RegistryFolder + "/Server", ((ServerLocation)mServerList.SelectedValue).ApiPath);
        mUserNameList.Text = string.Empty;
        mPasswordField.Clear();
        ParentPane.SetProjectInfo();
      }
      ValidateInput();
    }
    private void mUserNameList_TextChanged(object sender, RoutedEventArgs e) {
      ValidateInput();
    }
    private void mPasswordField_PasswordChanged(object sender, RoutedEventArgs e) {
      ValidateInput();
    }
    private void mServerList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
      if (ParentPane == null || mServerList.SelectedValue == null)
        return;
      var serverLocation = mServerList.SelectedValue as ServerLocation;
      if (serverLocation == null)
        return;
      // The controller is reinitialized before the choice is stored, so later logins go to the
      // selected server.
      ParentPane.Controller.Initialize(serverLocation);
      Registry.Shared.Set(ParentPane.RegistryFolder + "/Server", serverLocation.ApiPath);
    }
    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      ValidateInput();
    }
    #endregion
  }
}

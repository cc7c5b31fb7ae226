/*
 * Code-behind for the user profile view; it only loads its XAML-defined components.
 */
using System.Windows.Controls;

namespace TELTATRO.CloudWpfKit {
  /// <summary>Interaction logic for UserProfileControl.xaml</summary>
  public partial class UserProfileControl : UserControl {
    #region Constructors
    public UserProfileControl() {
      InitializeComponent();
    }
    #endregion
  }
}

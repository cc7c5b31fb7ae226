/*
 * User control that shows the licenses under a label. The constructor loads the XAML and then sets
 * the label text.
 */
using System.Windows;
using System.Windows.Controls;
using TELTATRO.CloudKit;
using TELTATRO.CloudApiKit.Models.License;

namespace TELTATRO.CloudWpfKit
{
    /// <summary>
    /// Interaction logic for LicenseDataControl.xaml
    /// </summary>
    public partial class LicenseDataControl : UserControl
    {
        public LicenseDataControl()
        {
            InitializeComponent();
            InitStrings();
        }

        private void InitStrings()
        {
            LicenseLabel.Content = S.Get(50, "Licenses");
        }

        /// <summary>
        /// The handler for a change in the license selection has an empty body.
        /// </summary>
        private void UserLicenseList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}

using System.Windows;
using System.Windows.Controls;
using TELTATRO.AppKit;
using TELTATRO.AppKit.ApplicationResources.Shared;
using TELTATRO.CloudKit.Models.Brand;
using TELTATRO.CloudKit.Models.Files;
using TELTATRO.CloudKit.Models.Identity;
using TELTATRO.CloudKit.Models.JobTool;
using TELTATRO.CloudKit.Models.Project;
using TELTATRO.CloudKit.Models.Tools;
using TELTATRO.CloudKit.Models.Users;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;

namespace TELTATRO.CloudWpfKit
{
    /// <summary>
    /// Interaction logic for CurrentProjectProfileControl.xaml
    /// </summary>
    public partial class CurrentProjectProfileControl
    {
        /// <summary>
        /// Code-behind with only the constructor; all content comes from the XAML.
        /// </summary>
        public CurrentProjectProfileControl()
        {
            InitializeComponent();
        }
    }
}

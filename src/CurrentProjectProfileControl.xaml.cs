/*
 * Builds the control from its XAML markup; the constructor adds nothing beyond
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using TELTATRO.AppKit;
using TELTATRO.AppKit.ApplicationResources.Shared;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit;

namespace TELTATRO.CloudWpfKit
{
    /// <summary>
    /// Interaction logic for CurrentProjectProfileControl.xaml
    /// </summary>
    public partial class CurrentProjectProfileControl
    {
        public CurrentProjectProfileControl()
        {
            // Must run before any named element from the markup is used, since this call creates
            // them.
            InitializeComponent();
        }
    }
}

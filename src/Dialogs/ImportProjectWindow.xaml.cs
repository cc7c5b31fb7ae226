/*
 * Hosts the import dialog. It stores the given model and import view model, makes the latter the
 * DataContext, and prepares it before the XAML loads. The window closes when the view model raises
 * RequestWindowClose.
 */
using System.Windows;
using System.Windows.Controls;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudWpfKit.Model;

namespace TELTATRO.CloudWpfKit.Dialogs
{
  using WpfKit;

  /// <summary>
  /// Interaction logic for ImportProjectWindow.xaml
  /// </summary>
  public partial class ImportProjectWindow : WpfDialog
  {
    public Model.ImportProjectModel ImportProjectViewModel { get; private set; }
    public DraneMexModel Model { get; private set; }
    public IDraneMexProvider CloudController { get; set; }

    public ImportProjectWindow(DraneMexModel model, Model.ImportProjectModel importProjectViewModel)
    {
      Model = model;
      ImportProjectViewModel = importProjectViewModel;

      DataContext = importProjectViewModel;
      HelpSystemCSHID = "Import_Project_Dialog_Central";

      ImportProjectViewModel.RequestWindowClose += RequestWindowCloseHandler;
      // Initialize runs before InitializeComponent, so the select step is set up before the XAML
      // bindings are created.
      ImportProjectViewModel.Initialize();

      InitializeComponent();
    }

    /// <summary>
    /// The result argument is ignored, so DialogResult stays unset and ShowDialog returns false for
    /// every close.
    /// </summary>
    void RequestWindowCloseHandler(object c, bool? __)
    {
      Close();
    }
  }
}

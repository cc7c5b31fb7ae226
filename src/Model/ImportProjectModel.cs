/*
 * Drives a three-step import wizard whose select, progress and open view models are shown in turn
 * through CurrentView. The current step raises RequestNext to advance and RequestWindowClose to
 * end the dialog. Only the current step's events are subscribed. A change of CurrentView starts
 * the new step: the progress step imports using the select step, and the open step receives the
 * imported project files. Closing disposes all three steps and forwards the result to the hosting
 * window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TELTATRO.CloudKit;
using TELTATRO.CloudWpfKit.ViewModels;

namespace TELTATRO.CloudWpfKit.Model
{
  using System.ComponentModel;
  using System.IO;
  using CoreKit;
  using WpfKit;

  public class ImportProjectModel : PropertyChangedBase, IRequestWindowClose
  {
    readonly ImportProjectSelectViewModel importProjectSelectViewModel;
    readonly ImportProjectProgressViewModel importProjectProgressViewModel;
    readonly ImportProjectOpenViewModel importProjectOpenViewModel;

    public readonly DraneMexController DraneMexController;

    #region Strings

    public string Title { get; } = S.Get(109, "Import Project");
    public string OkString { get; } = S.Get(58, "OK");
    public string CancelString { get; } = S.Get(59, "Cancel");
    public string SelectProjectString { get; } = S.Get(63, "Select project file:");
    public string FinishString { get; } = S.Get(64, "Finish");

    #endregion

    #region Properties
    
    /// <summary>
    /// Filled at construction from a stored list of folders. FoundProjects is not filled anywhere
    /// in this class.
    /// </summary>
    public ObservableCollection<string> ImportFolders { get; } = new();
    public ObservableCollection<string> FoundProjects { get; } = new();

    #endregion

    #region Constructor

    public ImportProjectModel(
      ImportProjectSelectViewModel importProjectSelectViewModel,
      ImportProjectProgressViewModel importProjectProgressViewModel,
      ImportProjectOpenViewModel importProjectOpenViewModel,
      TELTATRO.CloudApiKit.Interfaces.IDraneMexProvider draneMexProvider)
    {
      // The "as" cast yields null when the provider is a different implementation, so
      // DraneMexController can be null.
      DraneMexController = draneMexProvider as DraneMexController;
      this.importProjectSelectViewModel = importProjectSelectViewModel;
      this.importProjectProgressViewModel = importProjectProgressViewModel;
      this.importProjectOpenViewModel = importProjectOpenViewModel;

      // Seeds the folder list from a string list stored under a fixed shared settings key.
      ImportFolders.AddRange(Registry.Shared.GetStringList(@"DialogSettings/TELTATRO.CatapultGettingStartedKit.SelectProjectFolderDialogPage version.1/Values_sync_attribute_Folder"));

      // This runs before PropertyChangedHandler is subscribed below, so showing the select step
      // triggers no start-up. That step is prepared by Initialize instead.
      UpdateCurrentView(this.importProjectSelectViewModel);

      PropertyChanged += PropertyChangedHandler; 
    }

    #endregion

    #region Events

    ImportProjectBaseViewModel currentView;
    public ImportProjectBaseViewModel CurrentView
    { 
      get => currentView; 
      set => SetProperty(ref currentView, value);
    }

    /// <summary>
    /// Moves select to progress, and progress to open. A RequestNext while the open step or any
    /// other view is current changes nothing.
    /// </summary>
    void OnNextRequest(object sender, EventArgs e)
    {
      switch (CurrentView)
      {
        case ImportProjectSelectViewModel:
          UpdateCurrentView(importProjectProgressViewModel);
          break;
        case ImportProjectProgressViewModel:
          UpdateCurrentView(importProjectOpenViewModel);
          break;
      }
    }

    public event EventHandler<bool?> RequestWindowClose;

    /// <summary>
    /// All three steps are disposed, not only the current one, because the wizard is over once any
    /// step asks to close.
    /// </summary>
    void OnWindowCloseRequest(object sender, bool? result)
    {
      importProjectSelectViewModel?.Dispose();
      importProjectProgressViewModel?.Dispose();
      importProjectOpenViewModel?.Dispose();

      RequestWindowClose?.Invoke(this, result);
    }

    #endregion

    #region Properties

    ObservableCollection<object> userLicenses;
    public ObservableCollection<object> UuserLicenses
    {
      get => userLicenses;
      set => SetProperty(ref userLicenses, value);
    }

    string mSelectedProjectFile = string.Empty;
    public string SelectedProjectFile
    {
      get => mSelectedProjectFile;
      set
      {
        // SetProperty returns false for an unchanged value, which skips the file check. A null or
        // empty path makes File.Exists false, so Open is disabled.
        if (SetProperty(ref mSelectedProjectFile, value) == false) { return; }
        EnableOpen = File.Exists(value);
      }
    }

    bool mEnableImport;
    public bool EnableImport
    {
      get => mEnableImport;
      set => SetProperty(ref mEnableImport, value);
    }

    bool mEnableOpen;
    public bool EnableOpen
    {
      get => mEnableOpen;
      set => SetProperty(ref mEnableOpen, value);
    }

    #endregion

    #region Public functions

    /// <summary>
    /// Acts only while the select step is current, that is, before the first RequestNext. Later
    /// calls do nothing.
    /// </summary>
    public void Initialize()
    {
      if (CurrentView is ImportProjectSelectViewModel projectSelectViewModel)
      {
        projectSelectViewModel.Initialize();
      }
    }

    #endregion

    #region Private functions

    private void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(CurrentView))
      {

        switch (CurrentView)
        {
          case ImportProjectProgressViewModel progressViewModel:
            // The progress step starts importing as soon as it becomes current, reading its input
            // from the select step.
            progressViewModel.StartImport(importProjectSelectViewModel);
            break;
          case ImportProjectOpenViewModel openProjectViewModel:
            // The open step gets the progress step's ImportedProjectFiles as it stands at the
            // moment of this switch.
            openProjectViewModel.Initialize(importProjectProgressViewModel.ImportedProjectFiles);
            break;
        }
      }
    }

    /// <summary>
    /// Unhooking before the switch leaves only the new step able to advance or close the wizard.
    /// Without it, handlers would pile up on any step shown again.
    /// </summary>
    private void UpdateCurrentView(ImportProjectBaseViewModel viewModel)
    {
      // On the first call CurrentView is null, so both type checks fail and nothing is unhooked.
      UnhookCurrentEvents();
      CurrentView = viewModel;
      HookCurrentEvents();
    }

    private void HookCurrentEvents()
    {
      if (CurrentView is IRequestWindowClose requestWindowClose)
      {
        requestWindowClose.RequestWindowClose += OnWindowCloseRequest;
      }

      if (CurrentView is IRequestViewChange requestViewChange)
      {
        requestViewChange.RequestNext += OnNextRequest;
      }
    }

    private void UnhookCurrentEvents()
    {
      if (CurrentView is IRequestWindowClose requestWindowClose)
      {
        requestWindowClose.RequestWindowClose -= OnWindowCloseRequest;
      }

      if (CurrentView is IRequestViewChange requestViewChange)
      {
        requestViewChange.RequestNext -= OnNextRequest;
      }
    }

    #endregion
  }
}

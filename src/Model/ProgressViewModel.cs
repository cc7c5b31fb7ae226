/*
 * Holds bindable state for a two-level progress display. It has primary and secondary
 * maximum/value pairs plus a log of text lines, each raising change notification through
 * SetProperty.
 */
using System.Collections.ObjectModel;

namespace TELTATRO.CloudWpfKit.Model
{
  using CoreKit;

  public class ProgressViewModel : PropertyChangedBase
  {
    public string CancelString { get; } = S.Get(59, "Cancel");

    /// <summary>
    /// Nothing here clamps a value to its maximum or ties the two levels together.
    /// </summary>
    long primaryMaximum;
    public long PrimaryMaximum
    {
      get => primaryMaximum;
      set => SetProperty(ref primaryMaximum, value);
    }

    long primaryValue;
    public long PrimaryValue
    {
      get => primaryValue;
      set => SetProperty(ref primaryValue, value);
    }

    long secondaryMaximum;
    public long SecondaryMaximum
    {
      get => secondaryMaximum;
      set => SetProperty(ref secondaryMaximum, value);
    }

    long secondaryValue;
    public long SecondaryValue
    {
      get => secondaryValue;
      set => SetProperty(ref secondaryValue, value);
    }

    /// <summary>
    /// Log starts as an empty collection. Replacing it raises a property change, while added lines
    /// are announced by the collection's own CollectionChanged.
    /// </summary>
    ObservableCollection<string> log = new(); 
    public ObservableCollection<string> Log
    {
      get => log;
      set => SetProperty(ref log, value);
    }
  }
}

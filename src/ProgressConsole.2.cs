using System;
using System.Windows.Threading;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit {
  /// <summary>
  /// Console that routes progress reports into a bound ProgressModel. Only the primary and
  /// secondary bars and the log reach the model; overall progress, status and indent calls are
  /// ignored, and aborting is never reported.
  /// </summary>
  public class ProgressConsole : IConsole {
    public bool EnableTaskbarProgress { get; set; }
    public bool IsDisposed { get; }
    public Dispatcher Dispatcher { get; set; }
    public ProgressModel Progress { get; set; }
    public bool CheckAborted() {
      return false;
    }
    public void ClearLog(string pod) {
      Progress.Log.Clear();
    }
    public void IncProgress(int d) {
      Progress.PrimaryValue += d;
    }
    public void IncProgress2(int d) {
      Progress.SecondaryValue += d;
    }
    public void IncProgressOverall(int d) {
    }
    public void IndentLog(string pod, int dx) {
    }
    public object Invoke(Delegate d) {
      return Invoke(d, null);
    }
    /// <summary>
    /// Runs the delegate synchronously on the assigned Dispatcher, which must be set before use.
    /// </summary>
    public object Invoke(Delegate d, object[] args) {
      return Dispatcher.Invoke(d, args);
    }
    public bool IsHandleCreated { get; } = true;
    public void Log(string pod, LogEntry e) {
      Log(pod, e.Message);
    }
    public void Log(string pod, string message) {
      // Messages are trimmed before they are added, so surrounding whitespace and newlines never
      // reach the log view.
      Progress.Log.Add(message.Trim());
    }
    public void PopStatus() {
    }
    public void PopStatus2() {
    }
    public void PopStatusOverall() {
    }
    public void PushStatus(string message) {
    }
    public void PushStatus2(string message) {
    }
    public void PushStatusOverall(string message) {
    }
    /// <summary>
    /// The maximum is set before the value so a bound view never sees the value above a stale
    /// maximum.
    /// </summary>
    public void SetProgress(int v, int max) {
      Progress.PrimaryMaximum = max;
      Progress.PrimaryValue = v;
    }
    public void SetProgress2(int v, int max) {
      Progress.SecondaryMaximum = max;
      Progress.SecondaryValue = v;
    }
    public void SetProgressOverall(int v, int max) {
    }
    public void SetStatus(string message) {
    }
    public void SetStatus2(string message) {
    }
    public void SetStatusOverall(string message) {
    }
    public object Win32RefWindow { get; }
  }
}

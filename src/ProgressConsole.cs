/*
 * Acts as an IConsole that forwards progress and log output to two optional targets, a
 * ProgressViewModel and the older ProgressModel, skipping each one while it is null. Log lines are
 * trimmed and appended to both logs, and each progress setter writes the maximum and then the
 * value to each target. Invoke marshals delegates through Dispatcher, which must be assigned
 * before any Invoke call. The status, overall-progress and indent members do nothing.
 */
using System;
using System.Windows.Threading;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.CloudWpfKit;
using TELTATRO.CloudWpfKit.Model;

namespace TELTATRO.CloudWpfKit;

public class ProgressConsole : ResponderController, IConsole
{
	public bool EnableTaskbarProgress { get; set; }
	public bool IsHandleCreated { get; } = true;

	public ProgressConsole() : base(null)
	{
	}

	public ProgressConsole( IResponder ? c )	: base( c )
	{
	}

	public bool IsDisposed { get; }
	public ProgressViewModel ProgressViewModel { get; set; }
	public ProgressModel Progress { get; set; }
	public object Win32RefWindow { get; }
	public Dispatcher Dispatcher { get; set; }

	public bool CheckAborted()
	{
		return false;
	}

	/// <summary>
	/// Clears only the ProgressModel log; pod is not used.
	/// </summary>
	public void ClearLog( string pod )
	{
		Progress?.Log.Clear();
	}

	public void IncProgressOverall( int d )
	{
	}

	public void IndentLog( string pod, int dx )
	{
	}

	public Object Invoke( Delegate d )
	{
		return Invoke(d, null);
	}

	public Object Invoke( Delegate d, Object[] args )
	{
		// Dispatcher.Invoke runs the delegate synchronously on the dispatcher's thread and returns
		// its result; args may be null, which is what the one-argument overload passes.
		return Dispatcher.Invoke(d, args);
	}

	public void Log( string pod, LogEntry e )
	{
		Log(pod, e.Message);
	}

	/// <summary>
	/// Each target gets its own trimmed copy, so "  Saved\r\n" is stored as "Saved".
	/// </summary>
	public void Log( string pod, string message )
	{
		ProgressViewModel?.Log.Add(message.Trim());
		Progress?.Log.Add(message.Trim());
	}

	public override void SetProgress( int v, int max )
	{
		if (ProgressViewModel != null)
		{
			ProgressViewModel.PrimaryMaximum = max;
			ProgressViewModel.PrimaryValue = v;
		}
		if (Progress != null)
		{
			Progress.PrimaryMaximum = max;
			Progress.PrimaryValue = v;
		}
	}

	public override void SetProgress2( int v, int max )
	{
		if (ProgressViewModel != null)
		{
			ProgressViewModel.SecondaryMaximum = max;
			ProgressViewModel.SecondaryValue = v;
		}
		if (Progress != null)
		{
			Progress.SecondaryMaximum = max;
			Progress.SecondaryValue = v;
		}
	}

	/// <summary>
	/// The base class handles the primary increment first, then ProgressModel is advanced directly:
	/// a PrimaryValue of 40 with d = 5 becomes 45.
	/// </summary>
	void IConsole.IncProgress( int d )
	{
		base.IncProgress(d);
		if (Progress != null)
			Progress.PrimaryValue += d;
	}

	void IConsole.IncProgress2( int d )
	{
		base.IncProgress2(d);
		if (Progress != null)
			Progress.SecondaryValue += d;
	}

	public void SetProgressOverall( int v, int max )
	{
	}

	public void SetStatus( string message )
	{
	}

	public void SetStatus2( string message )
	{
	}

	public void SetStatusOverall( string message )
	{
	}

	public void UpdateUI()
	{
		throw new NotImplementedException();
	}

	public void PushStatus( string message )
	{
	}

	public void PushStatus2( string message )
	{
	}

	public void PushStatusOverall( string message )
	{
	}

	public void PopStatus()
	{
	}

	public void PopStatus2()
	{
	}

	public void PopStatusOverall()
	{
	}

	public IResponder? GetNextResponder()
	{
		throw new NotImplementedException();
	}

	public IResponder? GetFirstResponder()
	{
		throw new NotImplementedException();
	}

	public bool OnCommand( CommandContext cc )
	{
		throw new NotImplementedException();
	}
}

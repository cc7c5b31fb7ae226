// Stand-in for the host's core kit (TELTATRO.CoreKit): urls and files over real paths, settings,
// strings, change notification, commands and the container. Called members only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Xml.Linq;
using IContainer = StructureMap.IContainer;

namespace TELTATRO.CoreKit
{
	public interface IUrl
	{
		string Name { get; }
		string Extension { get; }
		string NormalizedPlainPath { get; }
		Url AddFile(string name);
		Url AddFolder(string name);
		Url ToBaseUrl();
		Url ToUrl();
		Url ToFolder();
		Url ToNormalizedPlainPath();
		string ToFileSystemPath();
		UrlList ToUrlList();
		bool DoesFileExist();
		bool DoesDirectoryExist();
		long GetByteSize();
		string GetFileName();
		Url Clone();
	}

	public enum UrlParseOptions { None }

	/// <summary>A file system path. "app:" names the folder of the running program; "resources:" the host's art.</summary>
	public class Url : IUrl
	{
		readonly string path;

		public Url(string url)
		{
			if (url.StartsWith("app:"))
				url = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, url.Substring(4));
			else if (url.StartsWith("file:"))
				url = new Uri(url).LocalPath;
			path = url;
		}

		public Url(string folder, string name) : this(Path.Combine(folder, name)) { }

		public Url(string url, UrlParseOptions options, UriKind kind) : this(url) { }

		public static Url GenerateTemporary(string extension)
		{
			return new Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension));
		}

		public string Name => Path.GetFileName(path.TrimEnd('/', '\\'));
		public string Extension => Path.GetExtension(path).TrimStart('.');
		public string NormalizedPlainPath => IsResource ? path : Path.GetFullPath(path).TrimEnd('/', '\\');
		bool IsResource => path.StartsWith("resources:");

		public Url AddFile(string name) => new Url(Path.Combine(path, name));
		public Url AddFolder(string name) => new Url(Path.Combine(path, name));
		public Url ToBaseUrl() => new Url(Path.GetDirectoryName(NormalizedPlainPath));
		public Url ToUrl() => this;
		public Url ToFolder() => this;
		public Url ToNormalizedPlainPath() => new Url(NormalizedPlainPath);
		public string ToFileSystemPath() => NormalizedPlainPath;
		public UrlList ToUrlList() => new UrlList { this };
		public bool DoesFileExist() => File.Exists(path);
		public bool DoesDirectoryExist() => Directory.Exists(path);
		public long GetByteSize() => File.Exists(path) ? new FileInfo(path).Length : 0;
		public string GetFileName() => Path.GetFileNameWithoutExtension(path);
		public Url Clone() => new Url(path);

		public override string ToString() => path;
		public override bool Equals(object obj) => obj is IUrl u && u.NormalizedPlainPath == NormalizedPlainPath;
		public override int GetHashCode() => NormalizedPlainPath.GetHashCode();
	}

	public class UrlList : List<Url>
	{
		public StringList ToFileSystemPathStringList() => new StringList(this.Select(u => u.ToFileSystemPath()).ToArray());
	}

	public class UrlEventArgs : EventArgs
	{
		public UrlEventArgs(Url url) { Url = url; }
		public Url Url { get; }
	}

	public class StringList : List<string>
	{
		public StringList() { }
		public StringList(IEnumerable<string> items) : base(items) { }

		public void AddUnique(string s)
		{
			if (!Contains(s))
				Add(s);
		}
	}

	public enum FileTreeOperation { AcceptDescent, DEPTH_FIRST = AcceptDescent }

	public class FileSystem
	{
		public static FileSystem Shared { get; } = new FileSystem();

		public bool DoesFileExist(IUrl url) => url.DoesFileExist();
		public bool DoesDirectoryExist(IUrl url) => url.DoesDirectoryExist();
		public bool IsReadOnly(IUrl url) => new FileInfo(url.ToFileSystemPath()).IsReadOnly;
		public void TrySetReadOnly(IUrl url, bool value) => new FileInfo(url.ToFileSystemPath()).IsReadOnly = value;
		public void DeleteFile(IUrl url) => File.Delete(url.ToFileSystemPath());

		public void DeleteFolder(IUrl url)
		{
			var folder = new DirectoryInfo(url.ToFileSystemPath());
			// Git marks its objects read-only, which Directory.Delete refuses on Windows.
			foreach (var file in folder.GetFiles("*", SearchOption.AllDirectories))
				file.IsReadOnly = false;
			folder.Delete(true);
		}

		public bool TryDeleteFile(IUrl url)
		{
			try { DeleteFile(url); return true; } catch (Exception) { return false; }
		}

		public bool TryDeleteFolder(IUrl url)
		{
			try { DeleteFolder(url); return true; } catch (Exception) { return false; }
		}

		public void WriteToDisk(Stream stream, IUrl url)
		{
			using (var file = File.Create(url.ToFileSystemPath()))
				stream.CopyTo(file);
		}

		public Url GenerateUniqueUrl(Url url)
		{
			var candidate = url;
			for (var i = 2; File.Exists(candidate.ToFileSystemPath()) || Directory.Exists(candidate.ToFileSystemPath()); i++)
				candidate = new Url(url.ToString() + i);
			return candidate;
		}

		public UrlList CollectFiles(IUrl folder, string pattern, FileTreeOperation operation)
		{
			var list = new UrlList();
			if (folder.DoesDirectoryExist())
				list.AddRange(Directory.GetFiles(folder.ToFileSystemPath(), pattern, SearchOption.AllDirectories).Select(f => new Url(f)));
			return list;
		}
	}

	/// <summary>The host's settings: one XML file of name/value pairs. TELTATRO_SETTINGS names the file.</summary>
	public class Registry
	{
		public static Registry Shared { get; } = new Registry(Environment.GetEnvironmentVariable("TELTATRO_SETTINGS")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELTATRO", "settings.xml"));

		readonly string file;
		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public Registry(string file)
		{
			this.file = file;
			if (File.Exists(file))
				foreach (var e in XElement.Load(file).Elements("value"))
					values[(string)e.Attribute("name")] = e.Value;
		}

		/// <summary>The folder of the settings file, where the host keeps its other files too.</summary>
		public string Folder => Path.GetDirectoryName(Path.GetFullPath(file));

		public string GetAttributeString(string name) => values.TryGetValue(name, out var v) ? v : null;

		public int GetInt(string name, int defaultValue) => int.TryParse(GetAttributeString(name), out var v) ? v : defaultValue;

		public StringList GetStringList(string name)
		{
			var v = GetAttributeString(name);
			return v == null ? new StringList() : new StringList(v.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		public void Set(string name, object value) => Write(name, value?.ToString());
		public void SetList(string name, StringList list) => Write(name, string.Join("\n", list));
		public void DeleteValue(string name) => Write(name, null);

		void Write(string name, string value)
		{
			lock (values)
			{
				if (value == null)
					values.Remove(name);
				else
					values[name] = value;
				Directory.CreateDirectory(Folder);
				new XElement("settings", values.Select(p => new XElement("value", new XAttribute("name", p.Key), p.Value))).Save(file);
			}
		}
	}

	/// <summary>The host's string tables are not here: every lookup returns the text given.</summary>
	public abstract class StringManager
	{
		public static string Get(Type owner, int id, string s) => s;
		public static string Get(StringList langs, Type owner, int id, string s) => s;
		public static string GetSL(Type owner, int id, string s) => s;
		public static string Get(string id, string s) => s;
	}

	public static class GlobalVariables
	{
		public static string ProgramTitle { get; set; } = "Flare";
		public static bool DebugMode { get; set; }
		public static OperatingSystemInfo OperatingSystem { get; } = new OperatingSystemInfo();
	}

	public class OperatingSystemInfo
	{
		public bool IsConnectedToInternet() => NetworkHelpers.IsConnectedToInternet();
	}

	/// <summary>The online service is a folder on this machine, so it is always reachable.</summary>
	public static class NetworkHelpers
	{
		public static bool IsConnectedToInternet() => true;
		public static bool IsNetworkAvailable() => true;
	}

	public static class Win32
	{
		/// <summary>Compares names as Explorer does: runs of digits compare by their value.</summary>
		public static int StrCmpLogicalW(string x, string y)
		{
			int i = 0, j = 0;
			while (i < x.Length && j < y.Length)
			{
				if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
				{
					int si = i, sj = j;
					while (i < x.Length && char.IsDigit(x[i])) i++;
					while (j < y.Length && char.IsDigit(y[j])) j++;
					// A run of more digits than a decimal can hold (more than 28 or so) makes
					// decimal.Parse throw an OverflowException here. The Windows StrCmpLogicalW
					// this imitates returns an order for such names and never throws.
					var c = decimal.Parse(x.Substring(si, i - si)).CompareTo(decimal.Parse(y.Substring(sj, j - sj)));
					if (c != 0) return c;
				}
				else
				{
					var c = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
					if (c != 0) return c;
					i++; j++;
				}
			}
			return (x.Length - i).CompareTo(y.Length - j);
		}
	}

	public class WebProxyFactory
	{
		public static WebProxyFactory Shared { get; set; }
		public IWebProxy GetProxy() => null;
	}

	public class LogEntry
	{
		public string Message { get; set; }
	}

	public interface IConsole
	{
		bool EnableTaskbarProgress { get; set; }
		bool IsDisposed { get; }
		bool IsHandleCreated { get; }
		object Win32RefWindow { get; }
		bool CheckAborted();
		void ClearLog(string pod);
		void IncProgress(int d);
		void IncProgress2(int d);
		void IncProgressOverall(int d);
		void IndentLog(string pod, int dx);
		object Invoke(Delegate d);
		object Invoke(Delegate d, object[] args);
		void Log(string pod, LogEntry e);
		void Log(string pod, string message);
		void SetProgress(int v, int max);
		void SetProgress2(int v, int max);
		void SetProgressOverall(int v, int max);
		void SetStatus(string message);
		void SetStatus2(string message);
		void SetStatusOverall(string message);
		void PushStatus(string message);
		void PushStatus2(string message);
		void PushStatusOverall(string message);
		void PopStatus();
		void PopStatus2();
		void PopStatusOverall();
	}

	public class PropertyChangedBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}

	public class ViewModelBase : PropertyChangedBase
	{
	}

	public interface IRequestWindowClose
	{
		event EventHandler<bool?> RequestWindowClose;
	}

	public interface IRequestViewChange
	{
		event EventHandler RequestNext;
		event EventHandler RequestPrevious;
	}

	public class DelegateCommand : ICommand
	{
		readonly Action execute;
		readonly Func<bool> canExecute;

		public DelegateCommand(Action execute, Func<bool> canExecute = null, bool disableCommandAutoRequery = false)
		{
			this.execute = execute;
			this.canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter) => canExecute == null || canExecute();
		public void Execute(object parameter) => execute();
		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}

	public static class Singleton
	{
		static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

		public static T FromType<T>() where T : new()
		{
			lock (instances)
			{
				if (!instances.TryGetValue(typeof(T), out var instance))
					instances[typeof(T)] = instance = new T();
				return (T)instance;
			}
		}
	}

	/// <summary>The host's container, over StructureMap.</summary>
	public class TorbeTraContainer
	{
		public static TorbeTraContainer Shared { get; set; }

		public TorbeTraContainer(IContainer container) { Container = container; }

		public IContainer Container { get; }

		public T Resolve<T>() => Container.GetInstance<T>();
	}

	public static class CoreExtensions
	{
		public static bool ContainsIgnoreCase(this string s, string value) => s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
		public static bool EqualsIgnoreCase(this string s, string value) => string.Equals(s, value, StringComparison.OrdinalIgnoreCase);

		/// <summary>Calls a method of the object's own type by name.</summary>
		public static TResult ReflectInOutOnInstance<T, TResult>(this T instance, string method) => (TResult)instance.GetType().GetMethod(method).Invoke(instance, null);

		public static void ReflectInOnInstance<T>(this T instance, string method, object argument) => instance.GetType().GetMethod(method).Invoke(instance, new[] { argument });

		public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add(item);
		}
	}
}

namespace TELTATRO.CoreKit.Interfaces
{
	public interface IProcessService
	{
		void StartProcess(string fileName);
	}
}

// Part of the stand-ins, not of the host: runs the git command line for the online service's
// replacement and for the git provider (TELTATRO.SourceSafeKit).
using System;
using System.Diagnostics;
using System.IO;
using TELTATRO.CoreKit;

namespace TELTATRO.Kits
{
	public static class GitCommand
	{
		/// <summary>Runs git in a folder; the host's "global" git settings are a file in its settings folder.</summary>
		public static string Run(string folder, out int exitCode, params string[] arguments)
		{
			var info = new ProcessStartInfo("git")
			{
				WorkingDirectory = folder,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
			};
			info.Arguments = string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a.Replace("\"", "\\\"") + "\""));
			Directory.CreateDirectory(Registry.Shared.Folder);
			info.EnvironmentVariables["GIT_CONFIG_GLOBAL"] = Path.Combine(Registry.Shared.Folder, "gitconfig");
			info.EnvironmentVariables["GIT_TERMINAL_PROMPT"] = "0";
			using (var process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return exitCode == 0 ? output : error.Result;
			}
		}

		public static string Run(string folder, params string[] arguments)
		{
			var output = Run(folder, out var exitCode, arguments);
			return exitCode == 0 ? output : null;
		}
	}
}

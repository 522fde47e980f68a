using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit.Sdk;

namespace RendaNor.Tests
{
	/// <summary>
	/// A program started as a process: lines are typed into it and its printed lines awaited in
	/// order, 20 seconds at the most each.
	/// </summary>
	sealed class Running : IDisposable
	{
		static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		readonly Process _process;
		readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
		public readonly List<string> Log = new List<string>();

		Running(string file, string arguments, string home = null)
		{
			var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			if (home != null)
				info.EnvironmentVariables["HOME"] = home;
			_process = Process.Start(info);
			_process.OutputDataReceived += (s, e) => { if (e.Data == null) _lines.CompleteAdding(); else _lines.Add(e.Data); };
			_process.BeginOutputReadLine();
		}

		/// <summary>
		/// The app as the README starts it, its defaults file in a new HOME holding these lines.
		/// </summary>
		public static Running App(params string[] defaults) => AppAt(NewHome(defaults));
		public static Running AppAt(string home) => new Running("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RendaNor.exe"), home);

		/// <summary>
		/// The chat-service stand-in, with a copy of its data changed by edit.
		/// </summary>
		public static Running Service(Func<string, string> edit = null)
		{
			var data = Path.GetTempFileName();
			var dll = Path.Combine(Root, "stubs/ChatService/bin/Debug/net10.0/ChatService.dll");
			File.WriteAllText(data, (edit ?? (d => d))(File.ReadAllText(Path.Combine(Path.GetDirectoryName(dll), "data.json"))));
			var service = new Running("dotnet", $"{dll} {data}");
			service.Expect("listening on http://localhost:5001");
			return service;
		}

		public static readonly string[] Account = { "SystemName=Dev", "SystemHttpUrlBase=http://localhost:5001", "SystemWsUrlBase=ws://localhost:5001", "AccountId=20", "AccountName=Globex Support", "UserId=201", "Name=Jane Roe", "Email=jane@example.com" };

		public static string NewHome(params string[] defaults)
		{
			var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(Path.GetDirectoryName(DefaultsFile(home)));
			File.WriteAllLines(DefaultsFile(home), defaults);
			return home;
		}

		public static string DefaultsFile(string home) => Path.Combine(home, "Library/Preferences/com.example.RendaNor.defaults");

		public void Type(string line) => _process.StandardInput.WriteLine(line);

		public string Expect(string text) => TryExpect(text, 20000) ?? throw new XunitException($"no line with \"{text}\" after:\n{string.Join("\n", Log)}");

		string TryExpect(string text, int milliseconds)
		{
			var until = DateTime.Now.AddMilliseconds(milliseconds);
			while (_lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
			{
				Log.Add(line);
				if (line.Contains(text))
					return line;
			}
			return null;
		}

		/// <summary>
		/// Types show until a shown line holds text: what arrives in the background shows later.
		/// </summary>
		public string Show(string text)
		{
			for (var i = 0; i < 40; i++)
			{
				Type("show");
				if (TryExpect(text, 500) is string line)
					return line;
			}
			return Expect(text);
		}

		public int Exit(string line = "quit")
		{
			Type(line);
			_process.WaitForExit(20000);
			return _process.ExitCode;
		}

		public void Dispose()
		{
			if (!_process.HasExited)
				_process.Kill();
			_process.WaitForExit();
		}
	}
}

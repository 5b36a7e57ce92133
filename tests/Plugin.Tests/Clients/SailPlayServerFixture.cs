/*
 * Starts a local SailPlay server process once for all test classes in SailPlayServerCollection and
 * stops it when they finish. The constructor walks up from the test output directory to find the
 * solution root. It then uses the newest built server DLL or builds one, picks a free loopback
 * port and starts the process. Once the port accepts connections, it adds the server certificate
 * to the user's trust store. Process output is collected so that a failed start can report it, and
 * Config and Toppen hand out client settings aimed at Url unless another server is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Clients.SailPlay.Models;
using Clients.Toppen.Models;
using Xunit;

namespace Plugin.Tests.Clients
{
	/// <summary>Запускает замену сервера SailPlay на свободном порту, доверяет её сертификату (cert-sync --user) и останавливает после тестов.</summary>
	public sealed class SailPlayServerFixture : IDisposable
	{
		private readonly Process _process;
		private readonly StringBuilder _output = new();

		public SailPlayServerFixture()
		{
			var root = new DirectoryInfo(AppContext.BaseDirectory);
			// Stops at the first ancestor holding Plugin.sln; if none is found, root becomes null
			// and the next line throws.
			while (root != null && !File.Exists(Path.Combine(root.FullName, "Plugin.sln")))
				root = root.Parent;
			var project = Path.Combine(root?.FullName ?? throw new InvalidOperationException("Не найден Plugin.sln"), "stubs", "SailPlay.Server");
			// Builds only when neither a Debug nor a Release DLL exists.
			var dll = Dll(project) ?? Build(project);

			var port = FreePort();
			var cert = Path.Combine(Path.GetTempPath(), "sailplay-server", "cert.pem");
			// The same certificate path is passed to the server here and to cert-sync below.
			_process = Start("dotnet", $"\"{dll}\" --port {port} --cert \"{cert}\"");
			Url = $"https://localhost:{port}";
			WaitForPort(port);
			// cert-sync, заменяя доверенный сертификат с тем же субъектом (localhost) другим, оставляет хранилище пустым: второй вызов добавляет.
			Run("cert-sync", $"--user \"{cert}\"");
			Run("cert-sync", $"--user \"{cert}\"");
		}

		/// <summary>Адрес замены.</summary>
		public string Url { get; }

		/// <summary>Настройки магазина из seed.json.</summary>
		public SailPlayConfig Config(string server = null) => new()
		{
			Server = server ?? Url, StoreDepartmentId = "1001", StoreDepartmentKey = "demo-key", PinCode = "1234"
		};

		/// <summary>Настройки Toppen и payload на замене.</summary>
		public ToppenConfig Toppen(string server = null) => new()
		{
			UseToppenSms = true, Server = (server ?? Url) + "/toppen", PayloadServer = (server ?? Url) + "/payload"
		};

		/// <summary>
		/// Of the Debug and Release builds that exist, takes the one written most recently, or null
		/// when neither exists.
		/// </summary>
		private static string Dll(string project) => new[] { "Debug", "Release" }
			.Select(c => Path.Combine(project, "bin", c, "net10.0", "SailPlay.Server.dll"))
			.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

		private static string Build(string project)
		{
			Run("dotnet", $"build \"{project}\" -c Debug");
			return Dll(project) ?? throw new InvalidOperationException("Замена SailPlay не собралась");
		}

		/// <summary>
		/// Binding to port 0 makes the operating system choose a free loopback port; the listener
		/// is stopped again so the server can bind that port.
		/// </summary>
		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Polls every 200 ms for up to 60 seconds and gives up early if the process exits; on
		/// failure, the collected output goes into the exception message.
		/// </summary>
		private void WaitForPort(int port)
		{
			var deadline = DateTime.UtcNow.AddSeconds(60);
			while (DateTime.UtcNow < deadline && !_process.HasExited)
			{
				try
				{
					using var client = new TcpClient();
					client.Connect(IPAddress.Loopback, port);
					return;
				}
				catch (SocketException)
				{
					Thread.Sleep(200);
				}
			}

			throw new InvalidOperationException("Замена SailPlay не запустилась: " + _output);
		}

		private Process Start(string file, string arguments)
		{
			var process = new Process { StartInfo = Info(file, arguments) };
			// Output events arrive on background threads, so both handlers lock the shared
			// builder.
			process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
			process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		/// <summary>
		/// Runs a command to completion and throws with its output when the exit code is non-zero.
		/// </summary>
		private static void Run(string file, string arguments)
		{
			using var process = Process.Start(Info(file, arguments));
			// Standard output is read asynchronously while standard error is read here, so neither
			// pipe can fill up and block the child while the other is being drained.
			var output = process.StandardOutput.ReadToEndAsync();
			var error = process.StandardError.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new InvalidOperationException($"{file} {arguments}: {output.Result}{error}");
		}

		private static ProcessStartInfo Info(string file, string arguments)
		{
			var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			// Переменные MSBuild из dotnet test мешают вложенной сборке.
			foreach (var name in new[] { "MSBuildExtensionsPath", "MSBUILD_EXE_PATH", "MSBuildSDKsPath", "MSBuildLoadMicrosoftTargetsReadOnly" })
				info.EnvironmentVariables.Remove(name);
			return info;
		}

		public void Dispose()
		{
			// Kills the server only if it is still running.
			if (!_process.HasExited)
				_process.Kill();
			_process.Dispose();
		}
	}

	/// <summary>
	/// xUnit creates one SailPlayServerFixture for all classes marked with this collection name and
	/// runs those classes one after another rather than in parallel.
	/// </summary>
	[CollectionDefinition(Name)]
	public sealed class SailPlayServerCollection : ICollectionFixture<SailPlayServerFixture>
	{
		public const string Name = "Замена SailPlay";
	}
}

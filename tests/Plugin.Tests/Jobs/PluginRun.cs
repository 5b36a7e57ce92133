using System;
using System.IO;
using Autofac;
using Newtonsoft.Json.Linq;
using Plugin.Tests.Clients;
using Resto.Front.Api.Host;
using TerminalService.Sdk.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests.Jobs
{
	/// <summary>Тесты работ плагина: своя замена SailPlay, чтобы воркеры плагина не меняли данные тестов клиентов.</summary>
	[CollectionDefinition(Name)]
	public sealed class PluginCollection : ICollectionFixture<SailPlayServerFixture>
	{
		public const string Name = "Плагин на замене SailPlay";
	}

	/// <summary>
	/// Плагин, запущенный как его запускает iiko Front: стенд iiko, конфигурация терминального сервиса, указывающая
	/// на замену SailPlay, и Plugin.EntryPoint. Dispose останавливает плагин.
	/// </summary>
	public sealed class PluginRun : IDisposable
	{
		/// <summary>
		/// Each run gets its own temporary directory, so a plugin only ever reads the configuration
		/// file written for that run.
		/// </summary>
		private readonly string _directory = Path.Combine(Path.GetTempPath(), "plugin-run-" + Guid.NewGuid().ToString("N"));

		public PluginRun(SailPlayServerFixture server, Action<JObject> configure = null)
		{
			Directory.CreateDirectory(_directory);
			var config = new JObject
			{
				["FirstSailPlayAccount"] = JObject.FromObject(server.Config()),
				["ToppenConfig"] = JObject.FromObject(server.Toppen()),
				["IsBonusesUse"] = true
			};
			// The callback runs after the defaults are set, so a test can override any default
			// key, including nested account fields, before the file is written.
			configure?.Invoke(config);
			// The file is written before the host is pointed at the directory and started, so the
			// plugin finds its configuration at start.
			File.WriteAllText(Path.Combine(_directory, LocalTerminalService.FileName), new JObject { ["Configuration"] = config }.ToString());
			Host = new FrontHost { ConfigsDirectory = _directory };
			Host.Start(() => new EntryPoint());
		}

		/// <summary>Стенд iiko Front.</summary>
		public FrontHost Host { get; }

		/// <summary>Контейнер плагина.</summary>
		public IContainer Container => App.PluginContext.Container;

		/// <summary>Стенд терминального сервиса.</summary>
		public LocalTerminalService Terminal => Container.Resolve<LocalTerminalService>();

		public void Dispose()
		{
			Host.Dispose();
			try
			{
				// Only IOException is swallowed, so a temporary directory that is left behind does
				// not fail the test; other errors still surface.
				Directory.Delete(_directory, true);
			}
			catch (IOException)
			{
			}
		}
	}
}

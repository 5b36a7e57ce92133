/*
 * Tests RemoteConfigurationService through a small subclass that names the file and the default.
 * Configuration pushed by LocalTerminalService is announced on Changed, returned by Get and
 * written to the file. A new instance reads a saved file back, and a configuration held by the
 * terminal service overrides that file on start. An unreadable file makes Load return null and Get
 * fall back to GetDefaultConfig. Each test uses its own temporary directory for both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Serilog;
using TerminalService.Sdk.Services;
using Xunit;

namespace Plugin.Tests.Sdk
{
	public class RemoteConfigurationTests
	{
		public sealed class TestConfig
		{
			public string Server { get; set; }
		}

		private sealed class TestConfigService : RemoteConfigurationService<TestConfig>
		{
			public TestConfigService(LocalTerminalService terminalService, string directory)
				: base(terminalService, new GeneralTerminalInfo { ConfigsDirectoryPath = directory }, new CachingService(), new LoggerConfiguration().CreateLogger())
			{
			}

			protected override string ConfigFileName => "test_config.json";

			protected override TestConfig GetDefaultConfig() => new TestConfig { Server = "default" };
		}

		private static string NewDirectory() => Path.Combine(Path.GetTempPath(), "sdk-config-" + Guid.NewGuid().ToString("N"));

		[Fact]
		public void ConfigurationFromTerminalServiceIsKeptInFileAndAnnounced()
		{
			var directory = NewDirectory();
			// The terminal service keeps its state in a file in the same directory. Later
			// instances over the same path therefore see earlier updates.
			var terminal = new LocalTerminalService(Path.Combine(directory, LocalTerminalService.FileName));
			var service = new TestConfigService(terminal, directory);
			var changes = new List<string>();
			service.Changed.Subscribe(x => changes.Add(x.Server));

			// Nothing has been pushed or saved yet, so Get gives GetDefaultConfig's value.
			Assert.Equal("default", service.Get().Server);

			terminal.UpdateConfiguration("{\"Server\":\"https://a\"}");

			// Exactly one notification, already delivered when UpdateConfiguration returns.
			Assert.Equal(new[] { "https://a" }, changes);
			Assert.Equal("https://a", service.Get().Server);
			// The pushed value is also persisted under ConfigFileName, which is what lets it
			// survive a restart.
			Assert.Equal("https://a", JsonConvert.DeserializeObject<TestConfig>(File.ReadAllText(Path.Combine(directory, "test_config.json"))).Server);
		}

		[Fact]
		public void SavedConfigurationSurvivesRestartAndServiceConfigurationComesOnStart()
		{
			var directory = NewDirectory();
			var terminalPath = Path.Combine(directory, LocalTerminalService.FileName);
			new TestConfigService(new LocalTerminalService(terminalPath), directory).Save(new TestConfig { Server = "saved" });

			Assert.Equal("saved", new TestConfigService(new LocalTerminalService(terminalPath), directory).Get().Server);

			// Written by a separate terminal instance over the same file. The next service must
			// prefer this value to the saved one.
			new LocalTerminalService(terminalPath).UpdateConfiguration("{\"Server\":\"remote\"}");
			Assert.Equal("remote", new TestConfigService(new LocalTerminalService(terminalPath), directory).Get().Server);
		}

		[Fact]
		public void UnreadableFileGivesDefault()
		{
			var directory = NewDirectory();
			Directory.CreateDirectory(directory);
			File.WriteAllText(Path.Combine(directory, "test_config.json"), "{ broken");

			var service = new TestConfigService(new LocalTerminalService(Path.Combine(directory, LocalTerminalService.FileName)), directory);

			// Broken JSON gives null from Load rather than an exception.
			Assert.Null(service.Load());
			Assert.Equal("default", service.Get().Server);
		}
	}
}

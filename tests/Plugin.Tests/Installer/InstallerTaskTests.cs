/*
 * Runs InstallerTask.Execute on a temporary project and inspects the archive and manifest it
 * produces. The project's bin/Release folder holds a web interface page and the plugin and waiter
 * assemblies copied from the test output. Each test gets its own GUID-named directory, which
 * Dispose deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using PipelineTask;
using Plugin.Sdk.General.PluginHelper;
using Xunit;

namespace Plugin.Tests.Installer
{
	public class InstallerTaskTests : IDisposable
	{
		private readonly string _project = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string _release;

		public InstallerTaskTests()
		{
			_release = Path.Combine(_project, "bin", "Release");
			// One call creates both Release and its web interface folder, because CreateDirectory
			// also makes missing parents.
			Directory.CreateDirectory(Path.Combine(_release, ConstantHelper.WEB_INTERFACE));
			File.WriteAllText(Path.Combine(_release, ConstantHelper.WEB_INTERFACE, "index.html"), "<html></html>");
			Copy(ConstantHelper.PLUGIN_ASSEMBLY_FILENAME, ConstantHelper.PLUGIN_ASSEMBLY_FILENAME);
			Copy(ConstantHelper.WAITER_PLUGIN_ASSEMBLY_FILENAME, ConstantHelper.WAITER_PLUGIN_ASSEMBLY_FILENAME);
		}

		public void Dispose() => Directory.Delete(_project, true);

		private void Copy(string from, string to) =>
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, from), Path.Combine(_release, to), true);

		/// <summary>
		/// Passes the release folder, the project folder and Release at fixed positions and leaves
		/// the other positions empty.
		/// </summary>
		private void Execute() => InstallerTask.Execute(new[] { _release, "", _project, "", "", "", "Release" });

		[Fact]
		public void PacksPluginServerWebInterfaceAndManifest()
		{
			Execute();

			using var archive = ZipFile.OpenRead(Path.Combine(_release, InstallerTask.ARTIFACT_ARCHIVE_NAME));
			var names = archive.Entries.Select(x => x.FullName).ToList();
			Assert.Contains("Plugin.App/Plugin.App.dll", names);
			Assert.Contains("Server.IikoWaiter/Server.IikoWaiter.dll", names);
			Assert.Contains("WebInterface/index.html", names);

			// The manifest is read from inside the archive and deserialized as
			// InstallerDescription.
			using var manifest = archive.GetEntry(ConstantHelper.PLUGIN_MANIFEST_FILENAME).Open();
			var description = (InstallerDescription)new XmlSerializer(typeof(InstallerDescription)).Deserialize(manifest);
			Assert.Equal("SailPlay", description.Name);
			Assert.Contains(description.Items, x => x.Source == "artifacts.zip:Plugin.App" && x.Target == "SailPlay");
			Assert.Contains(description.Items, x => x.Source == "artifacts.zip:WebInterface" && x.Target == "SailPlay/WebInterface");
		}

		[Fact]
		public void MissingWebInterfaceFolderIsWrongPath()
		{
			// Without the web interface folder, the task must throw WrongFilePathException.
			Directory.Delete(Path.Combine(_release, ConstantHelper.WEB_INTERFACE), true);

			Assert.Throws<WrongFilePathException>(Execute);
		}

		[Fact]
		public void PluginAssemblyWithoutSetupIsRefused()
		{
			// Overwrites the plugin assembly with Newtonsoft.Json.dll, which the task refuses with
			// InvalidOperationException.
			Copy("Newtonsoft.Json.dll", ConstantHelper.PLUGIN_ASSEMBLY_FILENAME);

			Assert.Throws<InvalidOperationException>(Execute);
		}
	}
}

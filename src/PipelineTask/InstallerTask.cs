/*
 * Packs the built plugin into an installer archive. It loads the plugin assembly and the server
 * assembly from the build output and reads their PluginSetupAttribute values into a PluginSetup.
 * It then writes artifacts.zip into the project's bin/<configuration> folder. The archive holds
 * entries for both assemblies and the web interface folder, and ends with an XML manifest
 * serialized from the setup's installer description.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Plugin.Sdk.General.PluginHelper;

namespace PipelineTask {
    /// <summary>
    /// Задача упаковки плагина в установщик
    /// </summary>
    public static class InstallerTask {
        /// <summary>
        /// Имя файла архива с артефактами плагина
        /// </summary>
        public const string ARTIFACT_ARCHIVE_NAME = "artifacts.zip";

        /// <summary>
        /// Выполнить упаковку в установщик
        /// </summary>
        public static void Execute (string[] arg) {
            
            // Seven or more arguments are used as given; otherwise a fixed set applies. Index 0 is
            // the build output folder, 2 the project folder and 6 the configuration name; no other
            // index is read here.
            var args = arg.Count() > 6 
                ? arg : new [] { @"D:\iikoRepos\SailplayPlugin\Plugin\bin\Release", null, @"D:\iikoRepos\SailplayPlugin\Plugin", null, null, null, "Release" };

            var assemblyPath = $"{args[0]}/{ConstantHelper.PLUGIN_ASSEMBLY_FILENAME}";

            var serverAssemblyPath = $"{args[0]}/{ConstantHelper.WAITER_PLUGIN_ASSEMBLY_FILENAME}";

            var webInterfaceDir = $"{args[0]}/{ConstantHelper.WEB_INTERFACE}";

            var setup = new PluginSetup();

            var assembly = Assembly.LoadFile(assemblyPath);
            var serverAssembly = Assembly.LoadFile(serverAssemblyPath);

            // The plugin assembly must carry the attribute, and a missing one throws before any
            // archive is touched; the server attribute is passed as found, possibly null.
            setup.Load(
                assembly.GetCustomAttribute<PluginSetupAttribute>()
                ?? throw new InvalidOperationException("Сборка плагина не содержит атрибута " + nameof(PluginSetupAttribute)),
                serverAssembly.GetCustomAttribute<PluginSetupAttribute>()
            );

            // Example: project folder P and configuration Release give
            // P/bin/Release/artifacts.zip.
            var outputDir = $"{args[2]}/bin/{args[6]}";

            var archivePath = $"{outputDir}/{ARTIFACT_ARCHIVE_NAME}";

            if(File.Exists(archivePath)) {
                File.Delete(archivePath);
            }

            // The using declarations are disposed in reverse order when the method ends, so the
            // manifest writer flushes before the entry, the archive and the file stream close and
            // the zip is finalized.
            using var fileStream = File.Open(archivePath, FileMode.Create);
            using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);

            archive.AddFolderEntries<WrongFilePathException>(
                Path.GetDirectoryName(assemblyPath),
                Path.GetFileNameWithoutExtension(assemblyPath)
            );

            archive.AddFolderEntries<WrongFilePathException>(
                Path.GetDirectoryName(serverAssemblyPath),
                Path.GetFileNameWithoutExtension(serverAssemblyPath)
            );

            // For the web interface the parent directory is the build output folder and the name
            // is the web interface folder's own name.
            archive.AddFolderEntries<WrongFilePathException>(
                Path.GetDirectoryName(webInterfaceDir),
                Path.GetFileNameWithoutExtension(webInterfaceDir)
            );

            var installerDesc = setup.ToInstallerDescription($"{ARTIFACT_ARCHIVE_NAME}:");

            // The manifest is created as the last entry, after all folder entries have been added.
            using var manifestEntryStream = archive
                                            .CreateEntry(ConstantHelper.PLUGIN_MANIFEST_FILENAME)
                                            .Open();

            using var installerWriter = new StreamWriter(manifestEntryStream);

            new XmlSerializer(installerDesc.GetType())
                .Serialize(installerWriter, installerDesc);
        }
    }
}

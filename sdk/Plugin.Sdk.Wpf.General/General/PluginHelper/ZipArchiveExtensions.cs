using System;
using System.IO;
using System.IO.Compression;

namespace Plugin.Sdk.General.PluginHelper
{
	/// <summary>
	/// Наполнение архива установщика
	/// </summary>
	public static class ZipArchiveExtensions
	{
		/// <summary>
		/// Добавить в архив папку name: подпапку directory/name целиком, а если её нет, то файлы directory/name.*
		/// </summary>
		public static void AddFolderEntries<TException>(this ZipArchive archive, string directory, string name)
			where TException : Exception
		{
			var folder = Path.Combine(directory, name);
			var isFolder = Directory.Exists(folder);
			var files = isFolder
				? Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
				: Directory.Exists(directory) ? Directory.GetFiles(directory, name + ".*") : new string[0];

			if (files.Length == 0)
			{
				throw (TException)Activator.CreateInstance(typeof(TException), $"Нет файлов для папки установщика: {folder}");
			}

			foreach (var file in files)
			{
				var relative = isFolder ? file.Substring(folder.Length + 1) : Path.GetFileName(file);
				archive.CreateEntryFromFile(file, $"{name}/{relative.Replace('\\', '/')}");
			}
		}
	}
}

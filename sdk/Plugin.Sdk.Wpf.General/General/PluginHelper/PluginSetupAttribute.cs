using System;

namespace Plugin.Sdk.General.PluginHelper
{
	/// <summary>
	/// Описание установки, которое несёт сборка плагина
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class PluginSetupAttribute : Attribute
	{
		/// <summary>
		/// Описать установку плагина
		/// </summary>
		public PluginSetupAttribute(string name, string installFolder)
		{
			Name = name;
			InstallFolder = installFolder;
		}

		/// <summary>
		/// Название плагина в установщике
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Папка установки относительно папки плагинов программы-хоста
		/// </summary>
		public string InstallFolder { get; }
	}
}

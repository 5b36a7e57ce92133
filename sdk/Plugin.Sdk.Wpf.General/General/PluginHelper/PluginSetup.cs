using System.IO;

namespace Plugin.Sdk.General.PluginHelper
{
	/// <summary>
	/// Сведения об установке плагина, собранные из атрибутов его сборок
	/// </summary>
	public class PluginSetup
	{
		private PluginSetupAttribute _plugin;
		private PluginSetupAttribute _server;

		/// <summary>
		/// Загрузить описания плагина и плагина сервера iikoWaiter (последнего может не быть)
		/// </summary>
		public void Load(PluginSetupAttribute plugin, PluginSetupAttribute server)
		{
			_plugin = plugin;
			_server = server;
		}

		/// <summary>
		/// Описание для установщика; prefix предшествует пути каждой папки в архиве
		/// </summary>
		public InstallerDescription ToInstallerDescription(string prefix)
		{
			var description = new InstallerDescription { Name = _plugin.Name };

			description.Items.Add(Item(prefix, ConstantHelper.PLUGIN_ASSEMBLY_FILENAME, _plugin.InstallFolder));
			description.Items.Add(Item(prefix, ConstantHelper.WEB_INTERFACE, $"{_plugin.InstallFolder}/{ConstantHelper.WEB_INTERFACE}"));

			if (_server != null)
			{
				description.Items.Add(Item(prefix, ConstantHelper.WAITER_PLUGIN_ASSEMBLY_FILENAME, _server.InstallFolder));
			}

			return description;
		}

		private static InstallerItem Item(string prefix, string file, string target) =>
			new InstallerItem { Source = prefix + Path.GetFileNameWithoutExtension(file), Target = target };
	}
}

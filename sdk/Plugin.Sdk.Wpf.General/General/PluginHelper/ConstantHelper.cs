namespace Plugin.Sdk.General.PluginHelper
{
	/// <summary>
	/// Имена файлов и папок, из которых собирается установщик плагина
	/// </summary>
	public static class ConstantHelper
	{
		/// <summary>
		/// Файл сборки плагина iiko Front
		/// </summary>
		public const string PLUGIN_ASSEMBLY_FILENAME = "Plugin.App.dll";

		/// <summary>
		/// Файл сборки плагина сервера iikoWaiter
		/// </summary>
		public const string WAITER_PLUGIN_ASSEMBLY_FILENAME = "Server.IikoWaiter.dll";

		/// <summary>
		/// Папка веб-интерфейса
		/// </summary>
		public const string WEB_INTERFACE = "WebInterface";

		/// <summary>
		/// Файл манифеста установщика в архиве
		/// </summary>
		public const string PLUGIN_MANIFEST_FILENAME = "manifest.xml";
	}
}

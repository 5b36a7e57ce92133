using System.Collections.Generic;
using System.Xml.Serialization;

namespace Plugin.Sdk.General.PluginHelper
{
	/// <summary>
	/// Манифест установщика: что из архива куда ставить
	/// </summary>
	public class InstallerDescription
	{
		/// <summary>
		/// Название плагина
		/// </summary>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Папки архива и места их установки
		/// </summary>
		[XmlElement("Item")]
		public List<InstallerItem> Items { get; set; } = new();
	}

	/// <summary>
	/// Папка архива и место её установки
	/// </summary>
	public class InstallerItem
	{
		/// <summary>
		/// Папка в архиве с префиксом архива
		/// </summary>
		[XmlAttribute]
		public string Source { get; set; }

		/// <summary>
		/// Папка установки относительно папки плагинов программы-хоста
		/// </summary>
		[XmlAttribute]
		public string Target { get; set; }
	}
}

namespace Plugin.Sdk.Models
{
	/// <summary>Сведения о терминале, общие для сервисов SDK.</summary>
	public sealed class GeneralTerminalInfo
	{
		/// <summary>Папка конфигураций плагина (её отдаёт iiko).</summary>
		public string ConfigsDirectoryPath { get; set; }
	}
}

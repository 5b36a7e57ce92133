namespace Plugin.Sdk.Interfaces
{
	/// <summary>Постоянные плагина: ключи компонента, версия, лицензия.</summary>
	public interface IGeneralConstantsService
	{
		/// <summary>Адрес Sentry.</summary>
		string SentryDsn { get; }

		/// <summary>Вид выпуска (dev, release).</summary>
		string ReleaseType { get; }

		/// <summary>Интервал переподключения к терминальному сервису, секунды.</summary>
		int ConectionInterval { get; }

		/// <summary>Номер модуля лицензии.</summary>
		int PluginLicenseModuleId { get; }

		/// <summary>PIN пользователя iiko, от имени которого работает плагин.</summary>
		string IikoUserPin { get; }

		/// <summary>Версия выпуска.</summary>
		string ReleaseVersion { get; }

		/// <summary>Ключ компонента в терминальном сервисе.</summary>
		string ComponentKey { get; }

		/// <summary>Токен компонента в терминальном сервисе.</summary>
		string ComponentToken { get; }

		/// <summary>Подключаться к терминальному сервису через очередь сообщений.</summary>
		bool MqConnection { get; }
	}
}

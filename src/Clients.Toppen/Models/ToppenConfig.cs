namespace Clients.Toppen.Models
{
	/// <summary>Настройки сервисов Toppen: SMS-подтверждение телефона и хранилище данных QR-кодов.</summary>
	public class ToppenConfig
	{
		/// <summary>Отправлять коды подтверждения через Toppen, а не через SailPlay.</summary>
		public bool UseToppenSms { get; set; }

		/// <summary>Страна (ISO2) для номеров, у которых страну не удалось определить.</summary>
		public string ToppenCountryCode { get; set; } = "RU";

		/// <summary>Адрес API подтверждения телефона Toppen.</summary>
		public string Server { get; set; }

		/// <summary>Адрес сервиса данных QR-кодов (payload).</summary>
		public string PayloadServer { get; set; }
	}
}

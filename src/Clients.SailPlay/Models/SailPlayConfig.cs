namespace Clients.SailPlay.Models
{
	/// <summary>Настройки доступа к SailPlay одного магазина (отдела).</summary>
	public class SailPlayConfig
	{
		/// <summary>Адрес сервера SailPlay, например https://sailplay.ru; запросы идут на {Server}/api/v2/.</summary>
		public string Server { get; set; }

		/// <summary>PIN-код пользователя магазина для входа.</summary>
		public string PinCode { get; set; }

		/// <summary>Идентификатор отдела магазина (store_department_id).</summary>
		public string StoreDepartmentId { get; set; }

		/// <summary>Ключ отдела магазина (store_department_key).</summary>
		public string StoreDepartmentKey { get; set; }
	}
}

using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис контекста экрана гостя
	/// </summary>
	public interface IGuestScreenContextService
	{
		/// <summary>
		/// Регистрация
		/// </summary>
		void Register();

		/// <summary>
		/// Обновить контекст
		/// </summary>
		void UpdateContext(IOrder order);
	}
}

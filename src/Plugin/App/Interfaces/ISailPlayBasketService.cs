using Plugin.App.Models;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис корзины (номенклатуры) SailPlay
	/// </summary>
	public interface ISailPlayBasketService
	{
		/// <summary>
		/// Настройки отправки товаров
		/// </summary>
		ProductSendSettings GetSendingSettings();

		/// <summary>
		/// Отправить номенклатуру в SailPlay
		/// </summary>
		void SendNomenclature();
	}
}

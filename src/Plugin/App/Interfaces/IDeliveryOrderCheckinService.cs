using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис для работы с заказом доставки
	/// </summary>
	public interface IDeliveryOrderCheckinService
	{
		/// <summary>
		/// Подставить ключ лояльности если возможно
		/// </summary>
		void TryApplyLoyaltyToDelivery(IDeliveryOrder order);

		/// <summary>
		/// Удалить товар из заказа
		/// </summary>
		void DeleteProductFromOrder(string productName, IDeliveryOrder order);

		/// <summary>
		/// Получить промокод из товара
		/// </summary>
		string GetPromocodeFromProduct(IDeliveryOrder order);

		/// <summary>
		/// Есть ли товар списания 
		/// </summary>
		bool HasWriteoffProduct(IDeliveryOrder order);

		/// <summary>
		/// Ключ сообщения удалены позиции списания бонусов
		/// </summary>
		string WriteOffProductRemovalStatusKey { get; }

		/// <summary>
		/// Ключ сообщения удалены позиции с промокодом
		/// </summary>
		string PromocodeProductRemovalStatusKey { get; }

		/// <summary>
		/// Название товара списания бонусов
		/// </summary>
		string WriteOffProductName { get; }

		/// <summary>
		/// Название товара для поиска промокода
		/// </summary>
		string PromocodeProductName { get; }
	}
}

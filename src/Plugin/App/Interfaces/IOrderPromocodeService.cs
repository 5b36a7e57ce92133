using System.Collections.Generic;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис промокодов заказа
	/// </summary>
	public interface IOrderPromocodeService
	{
		/// <summary>
		/// Последний промокод заказа
		/// </summary>
		string GetLastPromocode(IOrder order);

		/// <summary>
		/// Добавить промокод в заказ
		/// </summary>
		void AddPromocode(IOrder order, string promocode);

		/// <summary>
		/// Промокоды заказа
		/// </summary>
		List<string> GetPromocodes(IOrder order);

		/// <summary>
		/// Задать промокоды заказа
		/// </summary>
		void SetPromocodes(IOrder order, List<string> promocodes);

		/// <summary>
		/// Сведения о промокоде
		/// </summary>
		Promocode GetPromocodeInfo(string promocode, string phone = null);

		/// <summary>
		/// Проверить промокод
		/// </summary>
		PromocodeStatus CheckPromocode(string promocode, string phone = null);
	}
}

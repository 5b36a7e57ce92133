using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Services.SailPlay;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис атрибутов покупки SailPlay
	/// </summary>
	public interface ISailPlayAttributesService
	{
		/// <summary>
		/// Атрибуты покупки заказа
		/// </summary>
		OrderAttributes GetOrderAttributes(IOrder order, decimal? requestedPointsAmount = null);

		/// <summary>
		/// Атрибуты покупки разделённого заказа
		/// </summary>
		OrderAttributes GetSplitOrderAttributes(ICollection<IOrder> orders, SailPlayOrder sailPlayOrder);
	}
}

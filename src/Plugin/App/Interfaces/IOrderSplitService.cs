using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис заказов, разделённых по кассам
	/// </summary>
	public interface IOrderSplitService
	{
		/// <summary>
		/// Заказ SailPlay с учётом дочерних заказов
		/// </summary>
		SailPlayOrder GetSailPlayOrder(IOrder order, decimal? requestedPointsAmount = null);
	}
}

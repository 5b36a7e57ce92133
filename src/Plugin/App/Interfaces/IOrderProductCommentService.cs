using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис товара-комментария с данными гостя в заказе
	/// </summary>
	public interface IOrderProductCommentService
	{
		/// <summary>
		/// Добавить товар-комментарий в заказ
		/// </summary>
		void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData);

		/// <summary>
		/// Удалить товар-комментарий из заказа
		/// </summary>
		void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService);
	}
}

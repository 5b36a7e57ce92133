using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис гостя заказа iiko
	/// </summary>
	public interface IOrderUserService
	{
		/// <summary>
		/// Телефон гостя заказа
		/// </summary>
		string GetUserPhone(IOrder order);

		/// <summary>
		/// Карта гостя заказа
		/// </summary>
		string GetUserCard(IOrder order);

		/// <summary>
		/// Данные гостя заказа в SailPlay
		/// </summary>
		UserData GetUserData(IOrder order, bool inlcudeFailedUserId = false);

		/// <summary>
		/// Привязать гостя к заказу
		/// </summary>
		void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService, bool inlcudeFailedUserId = false);

		/// <summary>
		/// Отвязать гостя от заказа
		/// </summary>
		void DeleteUser(IOrder order, IOperationService operationService);

		/// <summary>
		/// Есть ли у заказа гость
		/// </summary>
		bool OrderHasClient(IOrder order, IOperationService operationService = null);

		/// <summary>
		/// Гость заказа в iiko
		/// </summary>
		IClient GetOrderClient(IOrder order, IOperationService operationService = null);
	}
}

using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис оплат SailPlay в заказе
	/// </summary>
	public interface IOrderPaymentService
	{
		/// <summary>
		/// Тип оплаты скидкой SailPlay
		/// </summary>
		IPaymentType GetDiscountPaymentType();

		/// <summary>
		/// Тип оплаты баллами SailPlay
		/// </summary>
		IPaymentType GetPointPaymentType();

		/// <summary>
		/// Баллы, которыми оплачен заказ
		/// </summary>
		decimal GetPointsCount(IOrder order);
	}
}

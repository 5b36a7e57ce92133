// Стенд вместо сервера iikoWaiter: ошибки, которые сервер передаёт официанту.
using System;

namespace Server.IikoWaiter.Exceptions
{
	/// <summary>Ошибка с сообщением для официанта.</summary>
	public class UserFacingException : Exception
	{
		/// <summary>Ошибка с сообщением.</summary>
		public UserFacingException(string message) : base(message)
		{
		}
	}

	/// <summary>Заказ не найден.</summary>
	public sealed class OrderNotFoundException : UserFacingException
	{
		/// <summary>Заказ <paramref name="orderId"/> не найден.</summary>
		public OrderNotFoundException(Guid orderId) : base($"Заказ {orderId} не найден")
		{
			OrderId = orderId;
		}

		/// <summary>Идентификатор заказа.</summary>
		public Guid OrderId { get; }
	}
}

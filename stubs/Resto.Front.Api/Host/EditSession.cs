// Стенд вместо iiko Front: сессия правки — правки копятся и применяются к заказу в SubmitChanges.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Host
{
	/// <summary>Сессия правки заказов хоста.</summary>
	public sealed class HostEditSession : IEditSession
	{
		private readonly FrontHost _host;

		internal HostEditSession(FrontHost host) => _host = host;

		/// <summary>Отложенные правки: заказ и действие над ним.</summary>
		internal List<(HostOrder Order, Action Apply)> Edits { get; } = new List<(HostOrder, Action)>();

		/// <summary>Добавленные в сессии внешние оплаты (для уведомления платёжной системы).</summary>
		internal List<(HostOrder Order, HostPaymentItem Payment)> AddedPayments { get; } = new List<(HostOrder, HostPaymentItem)>();

		private void Edit(IOrder order, Action<HostOrder> apply)
		{
			var hostOrder = _host.FindOrder(order?.Id ?? Guid.Empty);
			Edits.Add((hostOrder, () => apply(hostOrder)));
		}

		/// <summary>Добавить блюдо.</summary>
		public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem orderGuest, IProductSize productSize = null)
		{
			// productSize is not used: the new item gets no size, whereas iiko Front sets the
			// given size on the item it adds.
			if (product == null)
				throw new ArgumentNullException(nameof(product));
			var item = new HostProductItem { Product = product, Amount = amount, Guest = orderGuest };
			Edit(order, o =>
			{
				item.Order = o;
				item.Guest = item.Guest ?? o.GuestList.FirstOrDefault();
				o.ItemList.Add(item);
			});
			return item;
		}

		/// <summary>Добавить модификатор к новому блюду.</summary>
		public void AddOrderModifierItem(decimal amount, IProduct product, IProductGroup groupModifier, IOrder order, INewOrderProductItemStub orderProductItem)
		{
			var item = (HostProductItem)orderProductItem;
			var modifier = new HostModifierItem { Product = product ?? throw new ArgumentNullException(nameof(product)), Amount = amount };
			Edit(order, o =>
			{
				modifier.Order = o;
				item.Modifiers.Add(modifier);
			});
		}

		/// <summary>Комментарий к новому блюду.</summary>
		public void ChangeOrderItemComment(string comment, IOrder order, INewOrderProductItemStub orderItem)
			=> Edit(order, o => ((HostProductItem)orderItem).Comment = comment);

		/// <summary>Добавить внешнюю оплату.</summary>
		public IPaymentItemStub AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
		{
			var payment = new HostPaymentItem { Type = paymentType ?? throw new ArgumentNullException(nameof(paymentType)), Sum = sum, AdditionalData = additionalData };
			Edit(order, o =>
			{
				o.PaymentList.Add(payment);
				AddedPayments.Add((o, payment));
			});
			return payment;
		}

		/// <summary>Сменить сумму оплаты.</summary>
		public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? chequeSum, IPaymentItemStub paymentItem, IOrder order)
			=> Edit(order, o => FindPayment(o, paymentItem.Id).Sum = sum);

		/// <summary>Удалить оплату.</summary>
		public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
			=> Edit(order, o => _host.RemovePayment(o, FindPayment(o, paymentItem.Id)));

		/// <summary>Удалить внешнюю оплату.</summary>
		public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order)
			=> Edit(order, o =>
			{
				var payment = FindPayment(o, paymentItem.Id);
				if (!payment.IsExternal)
					throw new InvalidOperationException("Оплата не внешняя.");
				_host.RemovePayment(o, payment);
			});

		/// <summary>Признак проблемы доставки.</summary>
		public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order)
			=> Edit(_host.FindOrder(order.Id), o => ((HostDeliveryOrder)o).HasProblem = hasProblem);

		/// <summary>Комментарий проблемы доставки.</summary>
		public void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order)
			=> Edit(_host.FindOrder(order.Id), o => ((HostDeliveryOrder)o).ProblemComment = comment);

		private static HostPaymentItem FindPayment(HostOrder order, Guid id)
		{
			var payment = order.PaymentList.FirstOrDefault(p => p.Id == id)
				?? throw new Exceptions.EntityNotFoundException($"Оплата {id} не найдена в заказе №{order.Number}.");
			if (payment.Status == PaymentStatus.Processed)
				throw new Exceptions.ConstraintViolationException("Проведённую оплату нельзя менять.");
			return payment;
		}
	}
}

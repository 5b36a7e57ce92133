// Стенд вместо iiko Front: уведомления, которые посылает хост, экраны и менеджер диалогов с заранее заданными ответами.
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
	/// <summary>Уведомления хоста: подписки плагина и методы отправки.</summary>
	public sealed class HostNotifications : INotificationService
	{
		/// <summary>Заказ изменён.</summary>
		public readonly Subject<EntityChangedEventArgs<IOrder>> OrderChangedSubject = new Subject<EntityChangedEventArgs<IOrder>>();
		/// <summary>Заказ доставки изменён.</summary>
		public readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChangedSubject = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
		/// <summary>Смена экрана.</summary>
		public readonly Subject<IScreen> ScreenChangedSubject = new Subject<IScreen>();
		/// <summary>Переход на оплату.</summary>
		public readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreenSubject = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
		/// <summary>Перед чеком.</summary>
		public readonly Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoChequeSubject = new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
		/// <summary>Перед пречеком.</summary>
		public readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBillSubject = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
		/// <summary>Пречек отменён.</summary>
		public readonly Subject<(IOrder, IUser)> OrderBillCancelledSubject = new Subject<(IOrder, IUser)>();
		/// <summary>Сторно.</summary>
		public readonly Subject<(IOrder, Guid, IUser)> OrderStornedSubject = new Subject<(IOrder, Guid, IUser)>();
		/// <summary>Деление по кассам.</summary>
		public readonly Subject<(IOrder, Guid[], IUser)> OrderSplittedByCashRegistersSubject = new Subject<(IOrder, Guid[], IUser)>();
		/// <summary>Экран оплаты обновлён.</summary>
		public readonly Subject<(IPaymentScreenUpdatedContext, IViewManager)> PaymentScreenUpdatedSubject = new Subject<(IPaymentScreenUpdatedContext, IViewManager)>();

		/// <summary>Заказ изменён.</summary>
		public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => OrderChangedSubject;
		/// <summary>Заказ доставки изменён.</summary>
		public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => DeliveryOrderChangedSubject;
		/// <summary>Штрихкод на экране заказа.</summary>
		public HandlerSubscriptions<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> OrderEditBarcodeScanned { get; } = new HandlerSubscriptions<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool>();
		/// <summary>Смена экрана.</summary>
		public IObservable<IScreen> ScreenChanged => ScreenChangedSubject;
		/// <summary>Переход на оплату.</summary>
		public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => NavigatingToPaymentScreenSubject;
		/// <summary>Перед чеком.</summary>
		public IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque => BeforeDoChequeSubject;
		/// <summary>Перед пречеком.</summary>
		public IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill => BeforeOrderBillSubject;
		/// <summary>Печать пречека.</summary>
		public HandlerSubscriptions<Guid, BillCheque> BillChequePrinting { get; } = new HandlerSubscriptions<Guid, BillCheque>();
		/// <summary>Пречек отменён.</summary>
		public IObservable<(IOrder order, IUser user)> OrderBillCancelled => OrderBillCancelledSubject;
		/// <summary>Сторно.</summary>
		public IObservable<(IOrder order, Guid stornoOrderId, IUser user)> OrderStorned => OrderStornedSubject;
		/// <summary>Деление по кассам.</summary>
		public IObservable<(IOrder parentOrder, Guid[] subOrdersIds, IUser user)> OrderSplittedByCashRegisters => OrderSplittedByCashRegistersSubject;
		/// <summary>Экран оплаты обновлён.</summary>
		public IObservable<(IPaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated => PaymentScreenUpdatedSubject;
	}

	/// <summary>Экран хоста.</summary>
	public class HostScreen : IScreen
	{
		/// <summary>Название экрана.</summary>
		public override string ToString() => GetType().Name;
	}

	/// <summary>Экран редактирования заказа.</summary>
	public sealed class OrderEditScreen : HostScreen, IOrderEditScreen
	{
		/// <summary>Экран заказа.</summary>
		public OrderEditScreen(IOrder order) => Order = order;
		/// <summary>Заказ.</summary>
		public IOrder Order { get; }
	}

	/// <summary>Экран оплаты заказа.</summary>
	public sealed class OrderPayScreen : HostScreen, IOrderPayScreen, INavigatingToPaymentScreenOperationContext, IPaymentScreenUpdatedContext
	{
		/// <summary>Экран оплаты.</summary>
		public OrderPayScreen(IOrder order) => Order = order;
		/// <summary>Заказ.</summary>
		public IOrder Order { get; }
		/// <summary>Оплаты заказа.</summary>
		public IReadOnlyList<IPaymentItem> Payments => Order.Payments;
	}

	/// <summary>Менеджер диалогов: ответы задаются заранее, показанное записывается.</summary>
	public sealed class HostViewManager : IViewManager, IReceiptPrinter
	{
		/// <summary>Очередь ответов на диалоги (bool, string, int); пустая — отказ.</summary>
		public Queue<object> Answers { get; } = new Queue<object>();
		/// <summary>Журнал показанного: индикатор, вопросы, сообщения.</summary>
		public List<string> Shown { get; } = new List<string>();

		private T Next<T>(T empty)
		{
			lock (Answers)
				return Answers.Count > 0 ? (T)Answers.Dequeue() : empty;
		}

		private void Log(string text)
		{
			lock (Shown)
				Shown.Add(text);
		}

		/// <summary>Текст индикатора.</summary>
		public void ChangeProgressBarMessage(string message) => Log("Индикатор: " + message);

		/// <summary>Вопрос да/нет: следующий ответ или «нет».</summary>
		public bool ShowYesNoPopup(string title, string message)
		{
			Log($"Вопрос: {title}: {message}");
			return Next(false);
		}

		/// <summary>Сообщение.</summary>
		public void ShowOkPopup(string title, string message) => Log($"Сообщение: {title}: {message}");

		/// <summary>Ошибка.</summary>
		public void ShowErrorPopup(string message) => Log("Ошибка: " + message);

		/// <summary>Выбор: следующий ответ (индекс) или -1.</summary>
		public int ShowChooserPopup(string title, IReadOnlyList<string> items)
		{
			Log($"Выбор: {title}: {string.Join(" | ", items)}");
			return Next(-1);
		}

		/// <summary>Клавиатура: следующий ответ (строка) или null.</summary>
		public string ShowKeyboard(string title, string initialText = null, bool isPassword = false)
		{
			Log("Ввод: " + title);
			return Next<string>(null);
		}
	}
}

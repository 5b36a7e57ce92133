// Стенд вместо iiko Front: корневые интерфейсы API плагинов (Resto.Front.Api V8).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	/// <summary>Плагин iiko Front: создаётся при загрузке и освобождается при остановке.</summary>
	public interface IFrontPlugin : IDisposable
	{
	}

	/// <summary>Точка доступа плагина к сервисам iiko Front.</summary>
	public static class PluginContext
	{
		/// <summary>Операции iiko Front.</summary>
		public static IOperationService Operations { get; internal set; }

		/// <summary>Уведомления iiko Front.</summary>
		public static INotificationService Notifications { get; internal set; }

		/// <summary>Журнал iiko Front.</summary>
		public static ILog Log { get; internal set; }

		/// <summary>Сервис интеграции (папки плагина).</summary>
		public static IPluginIntegrationService Integration { get; internal set; }
	}

	/// <summary>Журнал iiko Front.</summary>
	public interface ILog
	{
		/// <summary>Отладочная запись.</summary>
		void Debug(string message);
		/// <summary>Информационная запись.</summary>
		void Info(string message);
		/// <summary>Предупреждение.</summary>
		void Warn(string message);
		/// <summary>Ошибка.</summary>
		void Error(string message);
	}

	/// <summary>Сервис интеграции плагина с iiko Front.</summary>
	public interface IPluginIntegrationService
	{
		/// <summary>Папка конфигурационных файлов плагина.</summary>
		string GetConfigsDirectoryPath();
	}

	/// <summary>Принтер чеков, доступный плагину.</summary>
	public interface IReceiptPrinter
	{
	}

	/// <summary>Контекст данных оплаты.</summary>
	public interface IPaymentDataContext
	{
		/// <summary>Пользовательские данные внешней оплаты.</summary>
		string GetCustomData();
	}

	/// <summary>Подписки на уведомление, обработчики которого возвращают ответ.</summary>
	public sealed class HandlerSubscriptions<TArgs, TResult>
	{
		private readonly List<Func<TArgs, TResult>> _handlers = new List<Func<TArgs, TResult>>();

		/// <summary>Подписать обработчик.</summary>
		public IDisposable Subscribe(Func<TArgs, TResult> handler)
		{
			lock (_handlers)
				_handlers.Add(handler);
			return new Unsubscriber(() => { lock (_handlers) _handlers.Remove(handler); });
		}

		/// <summary>Текущие обработчики (для хоста).</summary>
		public IReadOnlyList<Func<TArgs, TResult>> Handlers
		{
			get { lock (_handlers) return _handlers.ToArray(); }
		}

		private sealed class Unsubscriber : IDisposable
		{
			private Action _action;
			public Unsubscriber(Action action) => _action = action;
			public void Dispose() { _action?.Invoke(); _action = null; }
		}
	}

	/// <summary>Уведомления iiko Front.</summary>
	public interface INotificationService
	{
		/// <summary>Заказ изменён.</summary>
		IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
		/// <summary>Заказ доставки изменён.</summary>
		IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
		/// <summary>Сканирование штрихкода на экране заказа; обработчик возвращает true, если обработал.</summary>
		HandlerSubscriptions<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> OrderEditBarcodeScanned { get; }
		/// <summary>Смена экрана.</summary>
		IObservable<IScreen> ScreenChanged { get; }
		/// <summary>Переход на экран оплаты; исключение OperationCanceledException отменяет переход.</summary>
		IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
		/// <summary>Перед печатью фискального чека.</summary>
		IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
		/// <summary>Перед пречеком.</summary>
		IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
		/// <summary>Печать пречека: обработчик возвращает дополнения к пречеку по id заказа.</summary>
		HandlerSubscriptions<Guid, BillCheque> BillChequePrinting { get; }
		/// <summary>Пречек отменён.</summary>
		IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
		/// <summary>Заказ сторнирован.</summary>
		IObservable<(IOrder order, Guid stornoOrderId, IUser user)> OrderStorned { get; }
		/// <summary>Заказ разделён по кассам.</summary>
		IObservable<(IOrder parentOrder, Guid[] subOrdersIds, IUser user)> OrderSplittedByCashRegisters { get; }
		/// <summary>Экран оплаты обновлён.</summary>
		IObservable<(IPaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated { get; }
	}

	/// <summary>Платёжная система плагина (внешний тип оплаты).</summary>
	public interface IPaymentProcessor
	{
		/// <summary>Ключ платёжной системы.</summary>
		string PaymentSystemKey { get; }
		/// <summary>Название платёжной системы.</summary>
		string PaymentSystemName { get; }
		/// <summary>Сбор данных при ручном добавлении оплаты.</summary>
		void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Оплата добавлена в заказ.</summary>
		void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Оплата удаляется из заказа.</summary>
		void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Редактирование предварительной оплаты.</summary>
		bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Аварийная отмена оплаты.</summary>
		void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Тихая аварийная отмена оплаты.</summary>
		void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		/// <summary>Возврат оплаты.</summary>
		void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Тихий возврат оплаты.</summary>
		void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		/// <summary>Можно ли оплатить без интерфейса.</summary>
		bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
		/// <summary>Оплата.</summary>
		void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		/// <summary>Тихая оплата.</summary>
		void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		/// <summary>Возврат оплаты без заказа.</summary>
		void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
	}

	/// <summary>Операции iiko Front, доступные плагину.</summary>
	public interface IOperationService
	{
		/// <summary>Заказ по id; EntityNotFoundException, если нет.</summary>
		IOrder GetOrderById(Guid orderId);
		/// <summary>Заказ по id или null.</summary>
		IOrder TryGetOrderById(Guid orderId);
		/// <summary>Заказы терминала.</summary>
		IEnumerable<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false);
		/// <summary>Заказы доставки.</summary>
		IEnumerable<IDeliveryOrder> GetDeliveryOrders();
		/// <summary>Заказ доставки по id.</summary>
		IDeliveryOrder GetDeliveryOrderById(Guid orderId);
		/// <summary>Правка текущего открытого заказа (экран заказа).</summary>
		bool TryEditCurrentOrder(Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> editAction);
		/// <summary>Правка текущего открытого заказа (вариант имён кортежа).</summary>
		bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> editAction, byte variant = 0);
		/// <summary>Правка текущего открытого заказа (вариант имён кортежа).</summary>
		bool TryEditCurrentOrder(Action<(IOrder Order, IOperationService Operations, IViewManager ViewManager)> editAction, short variant = 0);
		/// <summary>Правка текущего открытого заказа (вариант имён кортежа).</summary>
		bool TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction, long variant = 0);
		/// <summary>Нужно ли делить заказ по кассам перед оплатой.</summary>
		CheckSplitResult NeedToSplitOrderBeforePayment(IOrder order);

		/// <summary>Новая сессия правки.</summary>
		IEditSession CreateEditSession();
		/// <summary>Применить правки сессии.</summary>
		void SubmitChanges(IEditSession editSession, ICredentials credentials);

		/// <summary>Сообщение об ошибке.</summary>
		void AddErrorMessage(string message, string source);
		/// <summary>Сообщение об ошибке на заданное время.</summary>
		void AddErrorMessage(string message, string source, TimeSpan timeout);
		/// <summary>Предупреждение.</summary>
		void AddWarningMessage(string message, string source);
		/// <summary>Уведомление.</summary>
		void AddNotificationMessage(string message, string source);
		/// <summary>Уведомление на заданное время.</summary>
		void AddNotificationMessage(string message, string source, TimeSpan timeout);

		/// <summary>Кнопка на экране заказа.</summary>
		IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
		/// <summary>Кнопка в меню плагинов.</summary>
		IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback);
		/// <summary>Регистрация внешней операции.</summary>
		IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(string request, string token, int timeout, Guid guid), string> handler);
		/// <summary>Вызов внешней операции, зарегистрированной плагином.</summary>
		string CallExternalOperation(string serviceName, string operationName, string request);
		/// <summary>Зарегистрирована ли внешняя операция (любым плагином).</summary>
		bool IsExternalOperationRegistered(string serviceName, string operationName);
		/// <summary>Регистрация платёжной системы.</summary>
		IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
		/// <summary>Регистрация обработчика кассовых заданий.</summary>
		IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);

		/// <summary>Группа терминалов.</summary>
		ITerminalsGroup GetHostTerminalsGroup();
		/// <summary>Текущий терминал.</summary>
		ITerminal GetHostTerminal();
		/// <summary>Ресторан.</summary>
		IRestaurant GetHostRestaurant();
		/// <summary>Отделения группы терминалов.</summary>
		IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
		/// <summary>Отделения, в меню которых есть продукт.</summary>
		IEnumerable<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
		/// <summary>Все продукты.</summary>
		IEnumerable<IProduct> GetAllProducts();
		/// <summary>Все группы продуктов.</summary>
		IEnumerable<IProductGroup> GetProductGroups();
		/// <summary>Группа по id.</summary>
		IProductGroup GetProductGroupById(Guid id);
		/// <summary>Продукт по id.</summary>
		IProduct GetProductById(Guid id);
		/// <summary>Групповые модификаторы продукта.</summary>
		IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IProductSize productSize);

		/// <summary>Типы оплат.</summary>
		IEnumerable<IPaymentType> GetPaymentTypes();
		/// <summary>Ключ платёжной системы типа оплаты.</summary>
		string GetPaymentSystemKey(IPaymentType paymentType);
		/// <summary>Типы скидок.</summary>
		IEnumerable<IDiscountType> GetDiscountTypes();
		/// <summary>Скидка на произвольную сумму.</summary>
		void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
		/// <summary>Выборочная скидка по позициям.</summary>
		void ChangeSelectiveDiscount(List<(Guid ItemId, decimal Discount)> itemsDiscounts, IOrder order, IDiscountType discountType, ICredentials credentials);
		/// <summary>Удалить скидку.</summary>
		void DeleteDiscount(IDiscountItem discountItem, IOrder order, ICredentials credentials);
		/// <summary>Отменить пречек.</summary>
		void CancelBill(IOrder order, ICredentials credentials);
		/// <summary>Напечатать пречек.</summary>
		void PrintBillCheque(IOrder order, ICredentials credentials);
		/// <summary>Удалить оплату.</summary>
		void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

		/// <summary>Удалить позицию заказа.</summary>
		void DeleteOrderItem(IOrder order, IOrderProductItem item, ICredentials credentials);
		/// <summary>Активные причины удаления.</summary>
		IEnumerable<IRemovalType> GetActiveRemovalTypes();
		/// <summary>Удалить напечатанные позиции.</summary>
		void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, List<IOrderRootItem> items, ICredentials credentials);

		/// <summary>Добавить внешние данные заказа.</summary>
		void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
		/// <summary>Внешние данные заказа по ключу или null.</summary>
		string TryGetOrderExternalDataByKey(IOrder order, string key);
		/// <summary>Удалить внешние данные заказа.</summary>
		void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

		/// <summary>Гость по id; EntityNotFoundException, если нет.</summary>
		IClient GetClientById(Guid id);
		/// <summary>Гость по id или null.</summary>
		IClient TryGetClientById(Guid id);
		/// <summary>Гость по телефону или null.</summary>
		IClient TryGetClientByPhone(string phone, ICredentials credentials);
		/// <summary>Поиск гостей.</summary>
		IEnumerable<IClient> SearchClients(string searchText, ICredentials credentials, Data.Search.SearchType searchType, Data.Search.ClientFields fields);
		/// <summary>Создать гостя.</summary>
		IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
		/// <summary>Сменить имя гостя.</summary>
		void ChangeClientName(string name, IClient client, ICredentials credentials);
		/// <summary>Сменить адреса почты гостя.</summary>
		void ChangeClientEmails(List<EmailDto> emails, IClient client, ICredentials credentials);
		/// <summary>Добавить гостя в заказ.</summary>
		bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
		/// <summary>Убрать гостя из заказа.</summary>
		void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);
		/// <summary>Текущий пользователь.</summary>
		IUser GetCurrentUser();
		/// <summary>Учётные данные по PIN; EntityNotFoundException, если PIN неверен.</summary>
		ICredentials AuthenticateByPin(string pin);
		/// <summary>Есть ли у пользователя учётных данных право с кодом <paramref name="permissionCode"/>.</summary>
		bool CheckPermission(ICredentials credentials, string permissionCode);
		/// <summary>Учётные данные пользователя плагина.</summary>
		ICredentials GetCredentials();
	}
}

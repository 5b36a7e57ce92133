// Стенд вместо iiko Front: операции, которые iiko Front даёт плагину, над состоянием хоста в памяти.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
	/// <summary>Операции iiko Front над состоянием хоста.</summary>
	public sealed class HostOperations : IOperationService, IPluginIntegrationService, ILog
	{
		private readonly FrontHost _host;

		internal HostOperations(FrontHost host) => _host = host;

		private object Sync => _host.Sync;

		// --- заказы ---

		/// <summary>Заказ по id.</summary>
		public IOrder GetOrderById(Guid orderId) => _host.FindOrder(orderId);

		/// <summary>Заказ по id или null.</summary>
		public IOrder TryGetOrderById(Guid orderId)
		{
			lock (Sync)
				return _host.Orders.FirstOrDefault(o => o.Id == orderId);
		}

		/// <summary>Заказы.</summary>
		public IEnumerable<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false)
		{
			lock (Sync)
				return _host.Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeDeliveryOrders || !(o is IDeliveryOrder))).ToList();
		}

		/// <summary>Заказы доставки.</summary>
		public IEnumerable<IDeliveryOrder> GetDeliveryOrders()
		{
			lock (Sync)
				return _host.Orders.OfType<IDeliveryOrder>().ToList();
		}

		/// <summary>Заказ доставки по id.</summary>
		public IDeliveryOrder GetDeliveryOrderById(Guid orderId)
			=> _host.FindOrder(orderId) as IDeliveryOrder ?? throw new EntityNotFoundException($"Заказ доставки {orderId} не найден.");

		private bool EditCurrent(Action<(IOrder, IOperationService, IViewManager)> action)
		{
			if (!(_host.CurrentScreen is IScreenWithOrder screen))
				return false;
			action((_host.FindOrder(screen.Order.Id), this, _host.ViewManager));
			return true;
		}

		/// <summary>Правка текущего заказа.</summary>
		public bool TryEditCurrentOrder(Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> editAction) => EditCurrent(x => editAction(x));
		/// <summary>Правка текущего заказа.</summary>
		public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> editAction, byte variant = 0) => EditCurrent(x => editAction(x));
		/// <summary>Правка текущего заказа.</summary>
		public bool TryEditCurrentOrder(Action<(IOrder Order, IOperationService Operations, IViewManager ViewManager)> editAction, short variant = 0) => EditCurrent(x => editAction(x));
		/// <summary>Правка текущего заказа.</summary>
		public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction, long variant = 0) => EditCurrent(x => editAction(x));

		/// <summary>Нужно делить заказ, если его блюда пробиваются на разных кассах.</summary>
		public CheckSplitResult NeedToSplitOrderBeforePayment(IOrder order)
		{
			lock (Sync)
			{
				var registers = FrontHost.ByCashRegister(_host.FindOrder(order.Id)).Count();
				return new CheckSplitResult { CheckSplitRequiredResult = registers > 1 ? EspResultCode.YES : EspResultCode.NO };
			}
		}

		// --- сессии правки ---

		/// <summary>Новая сессия правки.</summary>
		public IEditSession CreateEditSession() => new HostEditSession(_host);

		/// <summary>Применить правки сессии.</summary>
		public void SubmitChanges(IEditSession editSession, ICredentials credentials)
		{
			// credentials is not used here, nor in any other method of this class that takes it,
			// except CheckPermission. No permission check is made, unlike iiko Front, which
			// performs these operations on behalf of the given user.
			var session = (HostEditSession)editSession;
			List<HostOrder> touched;
			lock (Sync)
			{
				touched = session.Edits.Select(e => e.Order).Distinct().ToList();
				touched.ForEach(FrontHost.CheckOpen);
				foreach (var edit in session.Edits)
					edit.Apply();
				session.Edits.Clear();
			}
			foreach (var (order, payment) in session.AddedPayments)
				_host.FindProcessor(payment.Type)?.OnPaymentAdded(order, payment, _host.CurrentUser, this, _host.ViewManager, _host.ViewManager, new HostPaymentDataContext(payment));
			session.AddedPayments.Clear();
			touched.ForEach(_host.Changed);
		}

		// --- сообщения ---

		/// <summary>Ошибка.</summary>
		public void AddErrorMessage(string message, string source) => _host.Message("Ошибка", message);
		/// <summary>Ошибка.</summary>
		public void AddErrorMessage(string message, string source, TimeSpan timeout) => _host.Message("Ошибка", message);
		/// <summary>Предупреждение.</summary>
		public void AddWarningMessage(string message, string source) => _host.Message("Предупреждение", message);
		/// <summary>Уведомление.</summary>
		public void AddNotificationMessage(string message, string source) => _host.Message("Уведомление", message);
		/// <summary>Уведомление.</summary>
		public void AddNotificationMessage(string message, string source, TimeSpan timeout) => _host.Message("Уведомление", message);

		// --- регистрация ---

		/// <summary>Кнопка на экране заказа.</summary>
		public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
			=> FrontHost.Register(_host.OrderEditButtons, (caption, callback));

		/// <summary>Кнопка в меню плагинов.</summary>
		public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback)
			=> FrontHost.Register(_host.PluginsMenuButtons, (caption, callback));

		/// <summary>Регистрация внешней операции.</summary>
		public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(string request, string token, int timeout, Guid guid), string> handler)
		{
			var key = serviceName + "/" + operationName;
			lock (Sync)
			{
				if (_host.ExternalOperations.ContainsKey(key))
					throw new InvalidOperationException($"Операция {key} уже зарегистрирована.");
				_host.ExternalOperations[key] = handler;
			}
			return new Disposer(() => { lock (Sync) _host.ExternalOperations.Remove(key); });
		}

		/// <summary>Вызов внешней операции.</summary>
		public string CallExternalOperation(string serviceName, string operationName, string request)
		{
			Func<(string, string, int, Guid), string> handler;
			lock (Sync)
				if (!_host.ExternalOperations.TryGetValue(serviceName + "/" + operationName, out handler))
					throw new EntityNotFoundException($"Операция {serviceName}/{operationName} не зарегистрирована.");
			return handler((request, null, 30000, Guid.NewGuid()));
		}

		/// <summary>Зарегистрирована ли внешняя операция.</summary>
		public bool IsExternalOperationRegistered(string serviceName, string operationName)
		{
			lock (Sync)
				return _host.ExternalOperations.ContainsKey(serviceName + "/" + operationName);
		}

		/// <summary>Регистрация платёжной системы.</summary>
		public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
		{
			var key = paymentProcessor.PaymentSystemKey;
			lock (Sync)
			{
				if (_host.PaymentProcessors.ContainsKey(key))
					throw new InvalidOperationException($"Платёжная система {key} уже зарегистрирована.");
				_host.PaymentProcessors[key] = paymentProcessor;
			}
			return new Disposer(() => { lock (Sync) _host.PaymentProcessors.Remove(key); });
		}

		/// <summary>Регистрация обработчика кассовых заданий.</summary>
		public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
			=> FrontHost.Register(_host.ChequeTaskProcessors, chequeTaskProcessor);

		// --- организация и номенклатура ---

		/// <summary>Группа терминалов.</summary>
		public ITerminalsGroup GetHostTerminalsGroup() => _host.TerminalsGroup;
		/// <summary>Терминал.</summary>
		public ITerminal GetHostTerminal() => _host.Terminal;
		/// <summary>Ресторан.</summary>
		public IRestaurant GetHostRestaurant() => _host.Restaurant;
		/// <summary>Отделения группы терминалов.</summary>
		public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) => _host.Sections;
		/// <summary>Отделения с продуктом в меню.</summary>
		public IEnumerable<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) => ((HostProduct)product).Sections;
		/// <summary>Все продукты.</summary>
		public IEnumerable<IProduct> GetAllProducts() => _host.Products;
		/// <summary>Все группы.</summary>
		public IEnumerable<IProductGroup> GetProductGroups() => _host.Groups;
		/// <summary>Группа по id.</summary>
		public IProductGroup GetProductGroupById(Guid id)
			=> _host.Groups.FirstOrDefault(g => g.Id == id) ?? throw new EntityNotFoundException($"Группа {id} не найдена.");
		/// <summary>Продукт по id.</summary>
		public IProduct GetProductById(Guid id)
			=> _host.Products.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException($"Продукт {id} не найден.");
		/// <summary>Групповые модификаторы продукта.</summary>
		public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IProductSize productSize) => ((HostProduct)product).GroupModifiers;

		// --- оплаты и скидки ---

		/// <summary>Типы оплат.</summary>
		public IEnumerable<IPaymentType> GetPaymentTypes() => _host.PaymentTypes;
		/// <summary>Ключ платёжной системы.</summary>
		public string GetPaymentSystemKey(IPaymentType paymentType) => (paymentType as HostPaymentType)?.PaymentSystemKey;
		/// <summary>Типы скидок.</summary>
		public IEnumerable<IDiscountType> GetDiscountTypes() => _host.DiscountTypes;

		/// <summary>Скидка на сумму, распределённая по строкам пропорционально цене.</summary>
		public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				var discount = ReplaceDiscount(o, discountType);
				var lines = o.PricedLines().Where(l => l.Sum > 0).ToList();
				var full = lines.Sum(l => l.Sum);
				var rest = Math.Min(sum, full);
				for (var i = 0; i < lines.Count && rest > 0; i++)
				{
					var part = i == lines.Count - 1 ? rest : Math.Min(rest, Math.Round(Math.Min(sum, full) * lines[i].Sum / full, 2));
					discount.ByItem[lines[i].Id] = part;
					rest -= part;
				}
			}
			_host.Changed(o);
		}

		/// <summary>Выборочная скидка по строкам.</summary>
		public void ChangeSelectiveDiscount(List<(Guid ItemId, decimal Discount)> itemsDiscounts, IOrder order, IDiscountType discountType, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				var lines = o.PricedLines().ToDictionary(l => l.Id, l => l.Sum);
				foreach (var (itemId, value) in itemsDiscounts)
					if (!lines.TryGetValue(itemId, out var lineSum) || value > lineSum)
						throw new ConstraintViolationException($"Скидка {value} не подходит к позиции {itemId}.");
				var discount = ReplaceDiscount(o, discountType);
				foreach (var (itemId, value) in itemsDiscounts.Where(x => x.Discount != 0))
					discount.ByItem[itemId] = value;
			}
			_host.Changed(o);
		}

		private static HostDiscount ReplaceDiscount(HostOrder order, IDiscountType type)
		{
			order.Discounts.RemoveAll(d => d.DiscountType.Id == type.Id);
			var discount = new HostDiscount { DiscountType = type };
			order.Discounts.Add(discount);
			return discount;
		}

		/// <summary>Удалить скидку.</summary>
		public void DeleteDiscount(IDiscountItem discountItem, IOrder order, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				if (o.Discounts.RemoveAll(d => d == discountItem || d.DiscountType.Id == discountItem.DiscountType.Id) == 0)
					throw new EntityNotFoundException("Скидка не найдена в заказе.");
			}
			_host.Changed(o);
		}

		/// <summary>Отменить пречек.</summary>
		public void CancelBill(IOrder order, ICredentials credentials) => _host.CancelBill(order);
		/// <summary>Напечатать пречек.</summary>
		public void PrintBillCheque(IOrder order, ICredentials credentials) => _host.PrintBill(order);

		/// <summary>Удалить оплату.</summary>
		public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				var payment = o.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id) ?? throw new EntityNotFoundException("Оплата не найдена.");
				if (payment.Status == PaymentStatus.Processed)
					throw new ConstraintViolationException("Проведённую оплату нельзя удалить.");
				_host.RemovePayment(o, payment);
			}
			_host.Changed(o);
		}

		// --- позиции ---

		/// <summary>Удалить не напечатанную позицию.</summary>
		public void DeleteOrderItem(IOrder order, IOrderProductItem item, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				var hostItem = o.ItemList.OfType<HostProductItem>().FirstOrDefault(i => i.Id == item.Id) ?? throw new EntityNotFoundException("Позиция не найдена.");
				if (hostItem.Status == OrderItemStatus.Printed)
					throw new ConstraintViolationException("Напечатанную позицию удаляют со списанием.");
				o.ItemList.Remove(hostItem);
			}
			_host.Changed(o);
		}

		/// <summary>Причины удаления.</summary>
		public IEnumerable<IRemovalType> GetActiveRemovalTypes() => _host.RemovalTypes;

		/// <summary>Удалить напечатанные позиции.</summary>
		public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, List<IOrderRootItem> items, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				var ids = new HashSet<Guid>(items.Select(i => i.Id));
				foreach (var item in o.ItemList.Where(i => ids.Contains(i.Id)))
				{
					switch (item)
					{
						case HostProductItem p: p.Deleted = true; break;
						case HostServiceItem s: s.Deleted = true; break;
						case HostCompoundItem c: c.Deleted = true; break;
					}
				}
			}
			_host.Changed(o);
		}

		// --- внешние данные ---

		/// <summary>Записать внешние данные заказа.</summary>
		public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				o.ExternalData[key] = (value, isPublic);
				o.Revision++;
			}
		}

		/// <summary>Внешние данные заказа или null.</summary>
		public string TryGetOrderExternalDataByKey(IOrder order, string key)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
				return o.ExternalData.TryGetValue(key, out var data) ? data.Value : null;
		}

		/// <summary>Удалить внешние данные заказа.</summary>
		public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				if (o.ExternalData.Remove(key))
					o.Revision++;
			}
		}

		// --- гости ---

		/// <summary>Гость по id.</summary>
		public IClient GetClientById(Guid id) => TryGetClientById(id) ?? throw new EntityNotFoundException($"Гость {id} не найден.");

		/// <summary>Гость по id или null.</summary>
		public IClient TryGetClientById(Guid id)
		{
			lock (Sync)
				return _host.Clients.FirstOrDefault(c => c.Id == id);
		}

		/// <summary>Гость по телефону (сравниваются цифры).</summary>
		public IClient TryGetClientByPhone(string phone, ICredentials credentials) => FindByPhone(phone).FirstOrDefault();

		/// <summary>Поиск гостей по телефону или по номеру карты (точное совпадение).</summary>
		public IEnumerable<IClient> SearchClients(string searchText, ICredentials credentials, Data.Search.SearchType searchType, Data.Search.ClientFields fields)
		{
			if (!fields.HasFlag(Data.Search.ClientFields.CardNumber))
				return FindByPhone(searchText);
			lock (Sync)
				return _host.Clients.Where(c => !string.IsNullOrEmpty(searchText) && c.CardNumber == searchText).Cast<IClient>().ToList();
		}

		private List<IClient> FindByPhone(string phone)
		{
			var digits = FrontHost.Digits(phone);
			lock (Sync)
				return _host.Clients.Where(c => digits.Length > 0 && c.PhoneList.Any(p => FrontHost.Digits(p.Value) == digits)).Cast<IClient>().ToList();
		}

		/// <summary>Создать гостя; номер карты должен быть свободен.</summary>
		public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
		{
			var client = new HostClient(id) { Name = name, CardNumber = cardNumber };
			client.PhoneList.AddRange((phones ?? new List<PhoneDto>()).Select(p => new HostContact { IsMain = p.IsMain, Value = p.PhoneValue }));
			lock (Sync)
			{
				if (!string.IsNullOrEmpty(cardNumber) && _host.Clients.Any(c => c.CardNumber == cardNumber))
					throw new EntityAlreadyInUseException($"Карта {cardNumber} уже у другого гостя.");
				_host.Clients.Add(client);
			}
			return client;
		}

		/// <summary>Сменить имя гостя.</summary>
		public void ChangeClientName(string name, IClient client, ICredentials credentials) => ((HostClient)GetClientById(client.Id)).Name = name;

		/// <summary>Сменить почту гостя.</summary>
		public void ChangeClientEmails(List<EmailDto> emails, IClient client, ICredentials credentials)
		{
			var hostClient = (HostClient)GetClientById(client.Id);
			lock (Sync)
			{
				hostClient.EmailList.Clear();
				hostClient.EmailList.AddRange(emails.Select(e => new HostContact { IsMain = e.IsMain, Value = e.EmailValue }));
			}
		}

		/// <summary>Добавить гостя в заказ; false, если уже добавлен.</summary>
		public bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			GetClientById(client.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				if (o.CustomerIdList.Contains(client.Id))
					return false;
				o.CustomerIdList.Add(client.Id);
			}
			_host.Changed(o);
			return true;
		}

		/// <summary>Убрать гостя из заказа.</summary>
		public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
		{
			var o = _host.FindOrder(order.Id);
			lock (Sync)
			{
				FrontHost.CheckOpen(o);
				if (!o.CustomerIdList.Remove(client.Id))
					throw new EntityNotFoundException("Гостя нет в заказе.");
			}
			_host.Changed(o);
		}

		// --- пользователи ---

		/// <summary>Текущий пользователь.</summary>
		public IUser GetCurrentUser() => _host.CurrentUser;

		/// <summary>Учётные данные по PIN.</summary>
		public ICredentials AuthenticateByPin(string pin)
		{
			var user = _host.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new EntityNotFoundException("Неверный PIN-код.");
			return new HostCredentials(user);
		}

		/// <summary>Есть ли у пользователя право.</summary>
		public bool CheckPermission(ICredentials credentials, string permissionCode) => ((HostCredentials)credentials).User.Permissions.Contains(permissionCode);

		/// <summary>Учётные данные текущего пользователя.</summary>
		public ICredentials GetCredentials() => new HostCredentials(_host.CurrentUser);

		// --- интеграция и журнал ---

		/// <summary>Папка конфигураций плагина.</summary>
		public string GetConfigsDirectoryPath() => _host.ConfigsDirectory;

		/// <summary>Отладка.</summary>
		public void Debug(string message) => _host.Message("Журнал", message);
		/// <summary>Информация.</summary>
		public void Info(string message) => _host.Message("Журнал", message);
		/// <summary>Предупреждение.</summary>
		public void Warn(string message) => _host.Message("Журнал", message);
		/// <summary>Ошибка.</summary>
		public void Error(string message) => _host.Message("Журнал", message);
	}

	/// <summary>Отписка действием.</summary>
	internal sealed class Disposer : IDisposable
	{
		private Action _action;
		public Disposer(Action action) => _action = action;
		public void Dispose() { _action?.Invoke(); _action = null; }
	}

	/// <summary>Контекст данных оплаты: пользовательские данные внешней оплаты.</summary>
	internal sealed class HostPaymentDataContext : IPaymentDataContext
	{
		private readonly string _customData;
		public HostPaymentDataContext(HostPaymentItem payment) => _customData = (payment?.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;
		public string GetCustomData() => _customData;
	}
}

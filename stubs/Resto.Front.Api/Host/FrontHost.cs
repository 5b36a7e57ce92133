// Стенд вместо iiko Front: хост в памяти — меню, заказы, экраны, кнопки, оплата, печать, сторно, деление по кассам.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
	/// <summary>Простой iiko Front в памяти: состояние, действия кассира и уведомления плагину.</summary>
	public sealed class FrontHost : IDisposable
	{
		/// <summary>Код права администратора.</summary>
		public const string AdminPermissionCode = "ADMIN";

		internal readonly object Sync = new object();
		private int _lastNumber;

		/// <summary>Хост с терминалом, отделением, кассиром (PIN 1111), администратором (PIN 9999) и небольшим меню.</summary>
		public FrontHost()
		{
			Operations = new HostOperations(this);
			Sections.Add(new HostPlace { Name = "Зал" });
			CurrentUser = AddUser("Кассир", "1111");
			AddUser("Администратор", "9999").Permissions.Add(AdminPermissionCode);
			SeedMenu();
		}

		/// <summary>Операции для плагина.</summary>
		public HostOperations Operations { get; }
		/// <summary>Уведомления для плагина.</summary>
		public HostNotifications Notifications { get; } = new HostNotifications();
		/// <summary>Диалоги: ответы задаются заранее.</summary>
		public HostViewManager ViewManager { get; } = new HostViewManager();
		/// <summary>Терминал.</summary>
		public HostPlace Terminal { get; } = new HostPlace { Name = "Терминал 1" };
		/// <summary>Группа терминалов.</summary>
		public HostPlace TerminalsGroup { get; } = new HostPlace { Name = "Основная группа" };
		/// <summary>Ресторан.</summary>
		public HostPlace Restaurant { get; } = new HostPlace { Name = "Ресторан" };
		/// <summary>Касса (точка продаж и фискальный регистратор).</summary>
		public HostPlace CashRegister { get; } = new HostPlace { Name = "Касса 1" };
		/// <summary>Отделения группы терминалов.</summary>
		public List<Data.Organization.Sections.IRestaurantSection> Sections { get; } = new List<Data.Organization.Sections.IRestaurantSection>();
		/// <summary>Пользователи.</summary>
		public List<HostUser> Users { get; } = new List<HostUser>();
		/// <summary>Текущий пользователь (кассир).</summary>
		public HostUser CurrentUser { get; set; }
		/// <summary>Гости.</summary>
		public List<HostClient> Clients { get; } = new List<HostClient>();
		/// <summary>Продукты.</summary>
		public List<HostProduct> Products { get; } = new List<HostProduct>();
		/// <summary>Группы.</summary>
		public List<HostProductGroup> Groups { get; } = new List<HostProductGroup>();
		/// <summary>Типы оплат.</summary>
		public List<HostPaymentType> PaymentTypes { get; } = new List<HostPaymentType>();
		/// <summary>Типы скидок.</summary>
		public List<HostDiscountType> DiscountTypes { get; } = new List<HostDiscountType>();
		/// <summary>Причины удаления.</summary>
		public List<HostRemovalType> RemovalTypes { get; } = new List<HostRemovalType> { new HostRemovalType { Name = "Без списания", WriteoffType = WriteoffType.None } };
		/// <summary>Заказы.</summary>
		public List<HostOrder> Orders { get; } = new List<HostOrder>();
		/// <summary>Сообщения iiko Front и журнал: «вид: текст».</summary>
		public List<string> Messages { get; } = new List<string>();
		/// <summary>Напечатанные документы (пречеки, чеки, дополнения).</summary>
		public List<string> Printed { get; } = new List<string>();
		/// <summary>Текущий экран.</summary>
		public IScreen CurrentScreen { get; private set; } = new HostScreen();
		/// <summary>Папка конфигураций плагина.</summary>
		public string ConfigsDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>Кнопки экрана заказа.</summary>
		public List<(string Caption, Action<(IOrder, IOperationService, IViewManager)> Callback)> OrderEditButtons { get; } = new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();
		/// <summary>Кнопки меню плагинов.</summary>
		public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> PluginsMenuButtons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
		/// <summary>Внешние операции «сервис/операция».</summary>
		public Dictionary<string, Func<(string request, string token, int timeout, Guid guid), string>> ExternalOperations { get; } = new Dictionary<string, Func<(string request, string token, int timeout, Guid guid), string>>();
		/// <summary>Платёжные системы плагинов по ключу.</summary>
		public Dictionary<string, IPaymentProcessor> PaymentProcessors { get; } = new Dictionary<string, IPaymentProcessor>();
		/// <summary>Обработчики кассовых заданий.</summary>
		public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
		/// <summary>Загруженный плагин.</summary>
		public IFrontPlugin Plugin { get; private set; }

		// --- запуск ---

		/// <summary>Заполнить PluginContext и создать плагин (как iiko Front после проверки лицензии).</summary>
		public IFrontPlugin Start(Func<IFrontPlugin> createPlugin)
		{
			PluginContext.Operations = Operations;
			PluginContext.Notifications = Notifications;
			PluginContext.Log = Operations;
			PluginContext.Integration = Operations;
			return Plugin = createPlugin();
		}

		/// <summary>Остановить плагин.</summary>
		public void Dispose()
		{
			Plugin?.Dispose();
			Plugin = null;
		}

		// --- справочники ---

		/// <summary>Добавить пользователя.</summary>
		public HostUser AddUser(string name, string pin)
		{
			var user = new HostUser { Name = name, Pin = pin };
			Users.Add(user);
			return user;
		}

		/// <summary>Добавить группу.</summary>
		public HostProductGroup AddGroup(string name, string number, HostProductGroup parent = null)
		{
			var group = new HostProductGroup { Name = name, Number = number, Parent = parent };
			parent?.Groups.Add(group);
			Groups.Add(group);
			return group;
		}

		/// <summary>Добавить продукт в группу и в меню всех отделений.</summary>
		public HostProduct AddProduct(string name, string number, decimal price, HostProductGroup group = null, string cashRegister = null)
		{
			var product = new HostProduct { Name = name, Number = number, Price = price, Parent = group, CashRegister = cashRegister };
			product.Sections.AddRange(Sections);
			group?.Products.Add(product);
			Products.Add(product);
			return product;
		}

		/// <summary>Добавить продукту групповой модификатор из продуктов группы.</summary>
		public HostGroupModifier AddGroupModifier(HostProduct product, HostProductGroup modifiers, int min, int max)
		{
			var groupModifier = new HostGroupModifier { ProductGroup = modifiers, MinimumAmount = min, MaximumAmount = max };
			groupModifier.Modifiers.AddRange(modifiers.Products.Select(p => new HostChildModifier { Product = p, MaximumAmount = max }));
			product.GroupModifiers.Add(groupModifier);
			return groupModifier;
		}

		/// <summary>Добавить тип оплаты (для внешних — с ключом платёжной системы).</summary>
		public HostPaymentType AddPaymentType(string name, PaymentTypeKind kind, string paymentSystemKey = null)
		{
			var type = new HostPaymentType { Name = name, Kind = kind, PaymentSystemKey = paymentSystemKey };
			PaymentTypes.Add(type);
			return type;
		}

		/// <summary>Добавить гостя.</summary>
		public HostClient AddClient(string name, string phone, string cardNumber = null)
		{
			var client = new HostClient(Guid.NewGuid()) { Name = name, CardNumber = cardNumber };
			if (phone != null)
				client.PhoneList.Add(new HostContact { IsMain = true, Value = phone });
			lock (Sync)
				Clients.Add(client);
			return client;
		}

		private void SeedMenu()
		{
			var kitchen = AddGroup("Кухня", "100");
			var bar = AddGroup("Бар", "200");
			var syrups = AddGroup("Сиропы", "300");
			AddProduct("Пицца Маргарита", "101", 500m, kitchen, "Касса 1");
			AddProduct("Пицца Пепперони", "102", 600m, kitchen, "Касса 1");
			AddProduct("Салат Цезарь", "103", 350m, kitchen, "Касса 1");
			var coffee = AddProduct("Капучино", "201", 200m, bar, "Бар");
			AddProduct("Ваниль", "301", 30m, syrups, "Бар");
			AddProduct("Карамель", "302", 40m, syrups, "Бар");
			AddGroupModifier(coffee, syrups, 0, 2);
			AddProduct("Доставка", "900", 150m, null, "Касса 1");
			AddPaymentType("Наличные", PaymentTypeKind.Cash);
			AddPaymentType("Банковские карты", PaymentTypeKind.Card);
			AddPaymentType("SailPlay", PaymentTypeKind.External, "sp_points");
			AddPaymentType("Скидка SailPlay", PaymentTypeKind.External, "sp_discount");
			DiscountTypes.Add(new HostDiscountType { Name = "SailPlayDiscountV8" });
		}

		/// <summary>Продукт по названию.</summary>
		public HostProduct Product(string name) => Products.First(p => p.Name == name);

		// --- заказы ---

		/// <summary>Новый заказ.</summary>
		public HostOrder CreateOrder() => AddOrder(new HostOrder());

		/// <summary>Новый заказ доставки.</summary>
		public HostDeliveryOrder CreateDeliveryOrder(string originName, HostClient client = null, DateTime? expectedDeliverTime = null)
			=> AddOrder(new HostDeliveryOrder { OriginName = originName, Client = client, ExpectedDeliverTime = expectedDeliverTime });

		private T AddOrder<T>(T order) where T : HostOrder
		{
			lock (Sync)
			{
				order.Number = ++_lastNumber;
				order.Cashier = order.Waiter = CurrentUser;
				order.LastChangedTerminalId = Terminal.Id;
				Orders.Add(order);
			}
			Changed(order, EntityEventType.Created);
			return order;
		}

		/// <summary>Добавить блюдо с модификаторами.</summary>
		public HostProductItem AddItem(HostOrder order, HostProduct product, decimal amount = 1, params HostProduct[] modifiers)
		{
			var item = new HostProductItem { Product = product, Amount = amount, Order = order };
			item.Modifiers.AddRange(modifiers.Select(m => new HostModifierItem { Product = m, Order = order }));
			return AddRootItem(order, item);
		}

		/// <summary>Добавить услугу.</summary>
		public HostServiceItem AddService(HostOrder order, HostProduct service)
			=> AddRootItem(order, new HostServiceItem { Service = service, Order = order });

		/// <summary>Добавить составное блюдо из двух половин.</summary>
		public HostCompoundItem AddCompound(HostOrder order, HostProduct primary, HostProduct secondary, decimal amount = 1)
		{
			var item = new HostCompoundItem { Amount = amount, Order = order };
			item.PrimaryComponent = new HostCompoundComponent { Product = primary, Compound = item, Order = order };
			item.SecondaryComponent = secondary == null ? null : new HostCompoundComponent { Product = secondary, Compound = item, Order = order };
			return AddRootItem(order, item);
		}

		private T AddRootItem<T>(HostOrder order, T item) where T : IOrderRootItem
		{
			lock (Sync)
			{
				CheckOpen(order);
				order.ItemList.Add(item);
			}
			Changed(order);
			return item;
		}

		/// <summary>Отправить позиции на кухню (сервисная печать).</summary>
		public void PrintItems(HostOrder order)
		{
			lock (Sync)
				foreach (var item in order.ItemList.OfType<HostProductItem>())
					item.Status = OrderItemStatus.Printed;
			Changed(order);
		}

		/// <summary>Добавить гостя в заказ.</summary>
		public bool SetClient(HostOrder order, HostClient client) => Operations.AddClientToOrder(order, client, null);

		// --- экраны, кнопки, сканер ---

		/// <summary>Открыть экран (уведомление о смене экрана).</summary>
		public void ShowScreen(IScreen screen)
		{
			CurrentScreen = screen;
			Notifications.ScreenChangedSubject.OnNext(screen);
		}

		/// <summary>Открыть заказ на экране редактирования.</summary>
		public void OpenOrder(HostOrder order) => ShowScreen(new OrderEditScreen(order));

		/// <summary>Нажать кнопку на экране заказа.</summary>
		public void PressOrderButton(string caption, HostOrder order)
			=> OrderEditButtons.Last(b => b.Caption == caption).Callback((order, Operations, ViewManager));

		/// <summary>Нажать кнопку в меню плагинов.</summary>
		public void PressPluginsMenuButton(string caption)
			=> PluginsMenuButtons.Last(b => b.Caption == caption).Callback((ViewManager, ViewManager));

		/// <summary>Сканировать штрихкод на экране заказа: true, если плагин его обработал.</summary>
		public bool ScanBarcode(HostOrder order, string barcode)
			=> Notifications.OrderEditBarcodeScanned.Handlers.Any(h => h((barcode, order, Operations, ViewManager)));

		/// <summary>Вызвать внешнюю операцию.</summary>
		public string CallExternalOperation(string serviceName, string operationName, string request)
			=> Operations.CallExternalOperation(serviceName, operationName, request);

		// --- оплата ---

		/// <summary>Перейти к оплате: false, если плагин отменил переход.</summary>
		public bool NavigateToPayment(HostOrder order)
		{
			var screen = new OrderPayScreen(order);
			try
			{
				Notifications.NavigatingToPaymentScreenSubject.OnNext((order, CashRegister, Operations, ViewManager, screen));
			}
			catch (OperationCanceledException)
			{
				Message("Уведомление", "Переход к оплате отменён");
				return false;
			}
			ShowScreen(screen);
			Notifications.PaymentScreenUpdatedSubject.OnNext((screen, ViewManager));
			return true;
		}

		/// <summary>Добавить оплату вручную; внешняя оплата спрашивает платёжную систему (она может отказать).</summary>
		public HostPaymentItem AddPayment(HostOrder order, HostPaymentType type, decimal sum)
		{
			var payment = new HostPaymentItem { Type = type, Sum = sum };
			var processor = FindProcessor(type);
			if (processor != null)
			{
				try
				{
					processor.CollectData(order.Id, type.Id, CurrentUser, ViewManager, ViewManager, new HostPaymentDataContext(null));
				}
				catch (Exception ex) when (ex is PaymentActionFailedException || ex is PaymentActionCancelledException)
				{
					Message("Ошибка", ex.Message);
					return null;
				}
			}
			lock (Sync)
			{
				CheckOpen(order);
				order.PaymentList.Add(payment);
			}
			processor?.OnPaymentAdded(order, payment, CurrentUser, Operations, ViewManager, ViewManager, new HostPaymentDataContext(payment));
			Changed(order);
			if (CurrentScreen is OrderPayScreen screen && screen.Order.Id == order.Id)
				Notifications.PaymentScreenUpdatedSubject.OnNext((screen, ViewManager));
			return payment;
		}

		/// <summary>Оплатить и закрыть: остаток наличными, проведение оплат, чек; false, если платёжная система отказала.</summary>
		public bool PayAndClose(HostOrder order, HostPaymentType restType = null)
		{
			var rest = order.ResultSum - order.PaymentList.Sum(p => p.Sum);
			if (rest > 0)
				AddPayment(order, restType ?? PaymentTypes.First(t => t.Kind == PaymentTypeKind.Cash), rest);
			foreach (var payment in order.PaymentList.Where(p => p.Status == PaymentStatus.New).ToList())
			{
				try
				{
					FindProcessor(payment.Type)?.Pay(payment.Sum, order, payment, payment.TransactionId, CashRegister, CurrentUser, Operations, ViewManager, ViewManager, new HostPaymentDataContext(payment));
				}
				catch (Exception ex) when (ex is PaymentActionFailedException || ex is PaymentActionCancelledException)
				{
					Message("Ошибка", $"Оплата «{payment.Type.Name}» не проведена: {ex.Message}");
					return false;
				}
				payment.Status = PaymentStatus.Processed;
			}
			Notifications.BeforeDoChequeSubject.OnNext((order, order.PaymentList.ToList(), Operations, ViewManager));
			PrintCheque(order, "ЧЕК", false);
			lock (Sync)
			{
				order.Status = OrderStatus.Closed;
				order.CloseTime = DateTime.Now;
			}
			Changed(order);
			ShowScreen(new HostScreen());
			return true;
		}

		/// <summary>Сторнировать закрытый заказ: возврат внешних оплат, чек возврата, уведомление.</summary>
		public Guid Storno(HostOrder order)
		{
			if (order.Status != OrderStatus.Closed || order.Storned)
				throw new ConstraintViolationException("Сторнировать можно только закрытый заказ.");
			foreach (var payment in order.PaymentList.Where(p => p.Status == PaymentStatus.Processed))
				FindProcessor(payment.Type)?.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, payment.TransactionId, CashRegister, CurrentUser, ViewManager, ViewManager, new HostPaymentDataContext(payment));
			PrintCheque(order, "ЧЕК ВОЗВРАТА", true);
			order.Storned = true;
			var stornoId = Guid.NewGuid();
			Notifications.OrderStornedSubject.OnNext((order, stornoId, CurrentUser));
			Changed(order);
			return stornoId;
		}

		private void PrintCheque(HostOrder order, string title, bool isRefund)
		{
			var task = new ChequeTask { OrderId = order.Id, OrderNumber = order.Number, IsRefund = isRefund };
			var after = new List<string>();
			foreach (var processor in ChequeTaskProcessors.ToList())
			{
				var result = processor.BeforeDoCheckAction(task, CashRegister, new CashRegisterChequeExtensions(), ViewManager);
				after.AddRange(result?.AfterCheque?.Where(d => d?.Markup != null).Select(d => d.Markup.ToString()) ?? Enumerable.Empty<string>());
			}
			var text = new StringBuilder(Describe(order, title));
			foreach (var payment in order.PaymentList)
				text.AppendLine($"{payment.Type.Name}: {payment.Sum:0.00}");
			Print(text.ToString());
			after.ForEach(Print);
			// Every cheque processor is always told the cheque printed successfully, because no
			// fiscal register is involved here; in iiko Front the result comes from the register's
			// actual cheque operation.
			foreach (var processor in ChequeTaskProcessors.ToList())
				processor.AfterDoCheckAction(task, new PostResult { Success = true }, CashRegister, ViewManager);
		}

		// --- пречек ---

		/// <summary>Напечатать пречек: уведомление плагину, дополнения плагина к пречеку, статус «Пречек».</summary>
		public void PrintBill(IOrder order)
		{
			var o = FindOrder(order.Id);
			lock (Sync)
				if (o.Status != OrderStatus.New)
					throw new ConstraintViolationException($"Пречек печатается только для нового заказа, а заказ №{o.Number} в статусе {o.Status}.");
			Notifications.BeforeOrderBillSubject.OnNext((o, CurrentUser, Operations, ViewManager));
			var text = new StringBuilder(Describe(o, "ПРЕЧЕК"));
			foreach (var handler in Notifications.BillChequePrinting.Handlers)
			{
				var footer = handler(o.Id)?.BeforeFooter;
				if (footer != null)
					text.AppendLine(footer.ToString());
			}
			lock (Sync)
				o.Status = OrderStatus.Bill;
			Print(text.ToString());
			Changed(o);
		}

		/// <summary>Отменить пречек.</summary>
		public void CancelBill(IOrder order)
		{
			var o = FindOrder(order.Id);
			lock (Sync)
			{
				if (o.Status != OrderStatus.Bill)
					throw new ConstraintViolationException($"Заказ №{o.Number} не в статусе пречека.");
				o.Status = OrderStatus.New;
			}
			Notifications.OrderBillCancelledSubject.OnNext((o, CurrentUser));
			Changed(o);
		}

		// --- деление по кассам и доставка ---

		/// <summary>Разделить заказ по кассам: дочерние заказы с блюдами своей кассы, родитель удаляется.</summary>
		public List<HostOrder> SplitByCashRegisters(HostOrder order)
		{
			var groups = ByCashRegister(order).ToList();
			if (groups.Count < 2)
				throw new ConstraintViolationException("Заказ не нужно делить по кассам.");
			var children = new List<HostOrder>();
			foreach (var group in groups)
			{
				var child = CreateOrder();
				lock (Sync)
				{
					child.CustomerIdList.AddRange(order.CustomerIdList);
					foreach (var item in group)
					{
						order.ItemList.Remove(item);
						item.Order = child;
						item.Modifiers.ForEach(m => m.Order = child);
						child.ItemList.Add(item);
					}
				}
				children.Add(child);
			}
			lock (Sync)
				order.Status = OrderStatus.Deleted;
			Notifications.OrderSplittedByCashRegistersSubject.OnNext((order, children.Select(c => c.Id).ToArray(), CurrentUser));
			Changed(order);
			children.ForEach(Changed);
			return children;
		}

		/// <summary>Сменить статус доставки.</summary>
		public void ChangeDeliveryStatus(HostDeliveryOrder order, DeliveryStatus status, DateTime? actualDeliverTime = null)
		{
			lock (Sync)
			{
				order.DeliveryStatus = status;
				order.ActualDeliverTime = actualDeliverTime ?? order.ActualDeliverTime;
				if (status == DeliveryStatus.Closed)
				{
					order.Status = OrderStatus.Closed;
					order.CloseTime = DateTime.Now;
				}
			}
			Changed(order);
		}

		// --- уведомления и служебное ---

		/// <summary>Сообщить плагину об изменении заказа (ревизия растёт).</summary>
		public void Changed(HostOrder order) => Changed(order, EntityEventType.Updated);

		/// <summary>Сообщить плагину об изменении заказа заданного вида.</summary>
		public void Changed(HostOrder order, EntityEventType eventType)
		{
			lock (Sync)
			{
				order.Revision++;
				order.LastChangedTerminalId = Terminal.Id;
			}
			// Как в iiko Front, уведомление об изменении, сделанном обработчиком уведомления, приходит после его завершения.
			if (_pendingChanges != null)
			{
				_pendingChanges.Enqueue(() => Notify(order, eventType));
				return;
			}
			_pendingChanges = new Queue<Action>();
			try
			{
				Notify(order, eventType);
				while (_pendingChanges.Count > 0)
					_pendingChanges.Dequeue()();
			}
			finally
			{
				_pendingChanges = null;
			}
		}

		[ThreadStatic]
		private static Queue<Action> _pendingChanges;

		private void Notify(HostOrder order, EntityEventType eventType)
		{
			Notifications.OrderChangedSubject.OnNext(new EntityChangedEventArgs<IOrder>(order, eventType));
			if (order is HostDeliveryOrder delivery)
				Notifications.DeliveryOrderChangedSubject.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(delivery, eventType));
		}

		/// <summary>Заказ хоста по id.</summary>
		public HostOrder FindOrder(Guid id)
		{
			lock (Sync)
				return Orders.FirstOrDefault(o => o.Id == id) ?? throw new EntityNotFoundException($"Заказ {id} не найден.");
		}

		internal static void CheckOpen(HostOrder order)
		{
			if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
				throw new ConstraintViolationException($"Заказ №{order.Number} закрыт или удалён.");
		}

		internal static IEnumerable<IGrouping<string, HostProductItem>> ByCashRegister(HostOrder order)
			=> order.ItemList.OfType<HostProductItem>().Where(i => !i.Deleted).GroupBy(i => (i.Product as HostProduct)?.CashRegister ?? "");

		internal IPaymentProcessor FindProcessor(IPaymentType type)
		{
			var key = (type as HostPaymentType)?.PaymentSystemKey;
			lock (Sync)
				return key != null && PaymentProcessors.TryGetValue(key, out var processor) ? processor : null;
		}

		internal void RemovePayment(HostOrder order, HostPaymentItem payment)
		{
			FindProcessor(payment.Type)?.OnPaymentDeleting(order, payment, CurrentUser, Operations, ViewManager, ViewManager, new HostPaymentDataContext(payment));
			order.PaymentList.Remove(payment);
		}

		internal void Message(string kind, string text)
		{
			lock (Messages)
				Messages.Add(kind + ": " + text);
		}

		private void Print(string text)
		{
			lock (Printed)
				Printed.Add(text);
		}

		internal static string Digits(string text) => new string((text ?? "").Where(char.IsDigit).ToArray());

		internal static IDisposable Register<T>(List<T> list, T item)
		{
			lock (list)
				list.Add(item);
			return new Disposer(() => { lock (list) list.Remove(item); });
		}

		private static string Describe(HostOrder order, string title)
		{
			var text = new StringBuilder().AppendLine($"{title} заказ №{order.Number}");
			foreach (var item in order.ItemList)
			{
				switch (item)
				{
					case HostProductItem p when !p.Deleted:
						text.AppendLine($"{p.Product.Name} x{p.Amount:0.###} {p.ResultSum:0.00}");
						p.Modifiers.ForEach(m => text.AppendLine($"  + {m.Product.Name} {m.ResultSum:0.00}"));
						break;
					case HostServiceItem s when !s.Deleted:
						text.AppendLine($"{s.Service.Name} {s.ResultSum:0.00}");
						break;
					case HostCompoundItem c when !c.Deleted:
						text.AppendLine($"{c.PrimaryComponent.Product.Name} / {c.SecondaryComponent?.Product.Name} x{c.Amount:0.###}");
						break;
				}
			}
			foreach (var discount in order.Discounts)
				text.AppendLine($"Скидка {discount.DiscountType.Name}: -{discount.DiscountSum:0.00}");
			return text.AppendLine($"Итого: {order.ResultSum:0.00}").ToString();
		}
	}
}

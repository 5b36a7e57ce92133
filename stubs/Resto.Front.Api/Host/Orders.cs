// Стенд вместо iiko Front: заказы хоста в памяти — позиции, гости, оплаты, скидки, внешние данные.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Host
{
	/// <summary>Общее для позиций заказа: id и заказ, от которого берётся скидка.</summary>
	public abstract class HostItemBase
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Заказ позиции.</summary>
		public HostOrder Order { get; internal set; }
		/// <summary>Скидка на эту позицию по всем применённым скидкам.</summary>
		protected decimal Discount => Order?.DiscountFor(Id) ?? 0m;
	}

	/// <summary>Модификатор позиции.</summary>
	public sealed class HostModifierItem : HostItemBase, IOrderModifierItem
	{
		/// <summary>Продукт-модификатор.</summary>
		public IProduct Product { get; set; }
		/// <summary>Количество.</summary>
		public decimal Amount { get; set; } = 1;
		/// <summary>Сумма после скидок.</summary>
		public decimal ResultSum => Product.Price * Amount - Discount;
	}

	/// <summary>Позиция-блюдо.</summary>
	public sealed class HostProductItem : HostItemBase, IOrderProductItem, INewOrderProductItemStub
	{
		/// <summary>Продукт.</summary>
		public IProduct Product { get; set; }
		/// <summary>Количество.</summary>
		public decimal Amount { get; set; } = 1;
		/// <summary>Удалена.</summary>
		public bool Deleted { get; set; }
		/// <summary>Статус.</summary>
		public OrderItemStatus Status { get; set; }
		/// <summary>Комментарий.</summary>
		public string Comment { get; set; }
		/// <summary>Гость (место).</summary>
		public IOrderGuestItem Guest { get; set; }
		/// <summary>Модификаторы.</summary>
		public List<HostModifierItem> Modifiers { get; } = new List<HostModifierItem>();
		/// <summary>Модификаторы.</summary>
		public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
		/// <summary>Сумма блюда без модификаторов после скидок.</summary>
		public decimal ResultSum => Product.Price * Amount - Discount;
	}

	/// <summary>Позиция-услуга.</summary>
	public sealed class HostServiceItem : HostItemBase, IOrderServiceItem
	{
		/// <summary>Услуга.</summary>
		public IProduct Service { get; set; }
		/// <summary>Удалена.</summary>
		public bool Deleted { get; set; }
		/// <summary>Сумма после скидок.</summary>
		public decimal ResultSum => Service.Price - Discount;
	}

	/// <summary>Компонент составного блюда (половина).</summary>
	public sealed class HostCompoundComponent : HostItemBase, IOrderCompoundItemComponent
	{
		/// <summary>Продукт.</summary>
		public IProduct Product { get; set; }
		/// <summary>Составное блюдо.</summary>
		public HostCompoundItem Compound { get; set; }
		/// <summary>Модификаторы.</summary>
		public List<HostModifierItem> ModifierList { get; } = new List<HostModifierItem>();
		/// <summary>Модификаторы.</summary>
		public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList;
		/// <summary>Полная цена половины.</summary>
		public decimal FullSum => Product.Price * Compound.Amount / (Compound.SecondaryComponent == null ? 1 : 2);
		/// <summary>Сумма после скидок.</summary>
		public decimal ResultSum => FullSum - Discount;
	}

	/// <summary>Составное блюдо.</summary>
	public sealed class HostCompoundItem : HostItemBase, IOrderCompoundItem
	{
		/// <summary>Удалено.</summary>
		public bool Deleted { get; set; }
		/// <summary>Количество.</summary>
		public decimal Amount { get; set; } = 1;
		/// <summary>Первая половина.</summary>
		public IOrderCompoundItemComponent PrimaryComponent { get; set; }
		/// <summary>Вторая половина.</summary>
		public IOrderCompoundItemComponent SecondaryComponent { get; set; }
		/// <summary>Общие модификаторы.</summary>
		public List<HostModifierItem> CommonModifierList { get; } = new List<HostModifierItem>();
		/// <summary>Общие модификаторы.</summary>
		public IReadOnlyList<IOrderModifierItem> CommonModifiers => CommonModifierList;
	}

	/// <summary>Заказ в памяти хоста.</summary>
	public class HostOrder : IOrder
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Номер.</summary>
		public int Number { get; set; }
		/// <summary>Ревизия: растёт с каждым изменением.</summary>
		public int Revision { get; set; }
		/// <summary>Статус.</summary>
		public OrderStatus Status { get; set; }
		/// <summary>Сторнирован.</summary>
		public bool Storned { get; set; }
		/// <summary>Позиции.</summary>
		public List<IOrderRootItem> ItemList { get; } = new List<IOrderRootItem>();
		/// <summary>Оплаты.</summary>
		public List<HostPaymentItem> PaymentList { get; } = new List<HostPaymentItem>();
		/// <summary>Гости (клиенты).</summary>
		public List<Guid> CustomerIdList { get; } = new List<Guid>();
		/// <summary>Гости (места).</summary>
		public List<HostGuest> GuestList { get; } = new List<HostGuest> { new HostGuest { Name = "Гость 1" } };
		/// <summary>Скидки.</summary>
		public List<HostDiscount> Discounts { get; } = new List<HostDiscount>();
		/// <summary>Внешние данные: ключ → (значение, публичные).</summary>
		public Dictionary<string, (string Value, bool IsPublic)> ExternalData { get; } = new Dictionary<string, (string Value, bool IsPublic)>();
		/// <summary>Позиции.</summary>
		public IReadOnlyList<IOrderRootItem> Items => ItemList;
		/// <summary>Оплаты.</summary>
		public IReadOnlyList<IPaymentItem> Payments => PaymentList;
		/// <summary>Гости (клиенты).</summary>
		public IReadOnlyList<Guid> CustomerIds => CustomerIdList;
		/// <summary>Гости (места).</summary>
		public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
		/// <summary>Открыт.</summary>
		public DateTime OpenTime { get; set; } = DateTime.Now;
		/// <summary>Закрыт.</summary>
		public DateTime? CloseTime { get; set; }
		/// <summary>Кассир.</summary>
		public IUser Cashier { get; set; }
		/// <summary>Официант.</summary>
		public IUser Waiter { get; set; }
		/// <summary>Была предоплата.</summary>
		public bool WasPrepaid { get; set; }
		/// <summary>Терминал последнего изменения.</summary>
		public Guid LastChangedTerminalId { get; set; }
		/// <summary>Применённые скидки.</summary>
		public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => Discounts;
		/// <summary>Сумма без скидок.</summary>
		public decimal FullSum => PricedLines().Sum(x => x.Sum);
		/// <summary>Сумма к оплате.</summary>
		public decimal ResultSum => FullSum - Discounts.Sum(x => x.DiscountSum);
		/// <summary>Сумма проведённых оплат.</summary>
		public decimal ProcessedPaymentsSum => PaymentList.Where(x => x.Status == PaymentStatus.Processed).Sum(x => x.Sum);

		/// <summary>Скидка на строку заказа.</summary>
		public decimal DiscountFor(Guid lineId) => Discounts.Sum(d => d.ByItem.TryGetValue(lineId, out var s) ? s : 0m);

		/// <summary>Строки заказа с ценой (блюда, модификаторы, услуги, половины) и их полная сумма.</summary>
		public IEnumerable<(Guid Id, decimal Sum)> PricedLines()
		{
			foreach (var item in ItemList)
			{
				switch (item)
				{
					case HostProductItem p when !p.Deleted:
						yield return (p.Id, p.Product.Price * p.Amount);
						foreach (var m in p.Modifiers)
							yield return (m.Id, m.Product.Price * m.Amount);
						break;
					case HostServiceItem s when !s.Deleted:
						yield return (s.Id, s.Service.Price);
						break;
					case HostCompoundItem c when !c.Deleted:
						foreach (var half in new[] { c.PrimaryComponent, c.SecondaryComponent }.OfType<HostCompoundComponent>())
						{
							yield return (half.Id, half.FullSum);
							foreach (var m in half.ModifierList)
								yield return (m.Id, m.Product.Price * m.Amount);
						}
						foreach (var m in c.CommonModifierList)
							yield return (m.Id, m.Product.Price * m.Amount);
						break;
				}
			}
		}

		/// <summary>Номер и сумма.</summary>
		public override string ToString() => $"Заказ №{Number} ({Status}) на {ResultSum:0.00}";
	}

	/// <summary>Заказ доставки.</summary>
	public sealed class HostDeliveryOrder : HostOrder, IDeliveryOrder, IDeliveryOrderStub, IOrderType
	{
		/// <summary>Клиент.</summary>
		public IClient Client { get; set; }
		/// <summary>Источник.</summary>
		public string OriginName { get; set; }
		/// <summary>Тип заказа.</summary>
		public IOrderType OrderType => this;
		/// <summary>Тип обслуживания.</summary>
		public OrderServiceTypes OrderServiceType { get; set; } = OrderServiceTypes.DeliveryByCourier;
		/// <summary>Статус доставки.</summary>
		public DeliveryStatus DeliveryStatus { get; set; }
		/// <summary>Фактическое время доставки.</summary>
		public DateTime? ActualDeliverTime { get; set; }
		/// <summary>Ожидаемое время доставки.</summary>
		public DateTime? ExpectedDeliverTime { get; set; }
		/// <summary>Есть проблема.</summary>
		public bool HasProblem { get; set; }
		/// <summary>Комментарий проблемы.</summary>
		public string ProblemComment { get; set; }
	}
}

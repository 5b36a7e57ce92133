// Стенд вместо iiko Front: заказы, позиции, скидки (Resto.Front.Api.Data.Orders).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
	/// <summary>Статус заказа.</summary>
	public enum OrderStatus
	{
		/// <summary>Новый.</summary>
		New,
		/// <summary>Пречек напечатан.</summary>
		Bill,
		/// <summary>Закрыт.</summary>
		Closed,
		/// <summary>Удалён.</summary>
		Deleted
	}

	/// <summary>Статус позиции заказа.</summary>
	public enum OrderItemStatus
	{
		/// <summary>Добавлена, не напечатана.</summary>
		Added,
		/// <summary>Напечатана (отправлена на кухню).</summary>
		Printed
	}

	/// <summary>Статус доставки.</summary>
	public enum DeliveryStatus
	{
		/// <summary>Не подтверждена.</summary>
		Unconfirmed,
		/// <summary>В пути.</summary>
		OnWay,
		/// <summary>Доставлена.</summary>
		Delivered,
		/// <summary>Закрыта.</summary>
		Closed
	}

	/// <summary>Тип обслуживания.</summary>
	public enum OrderServiceTypes
	{
		/// <summary>Обычный заказ.</summary>
		Common,
		/// <summary>Доставка курьером.</summary>
		DeliveryByCourier,
		/// <summary>Самовывоз.</summary>
		DeliveryPickUp
	}

	/// <summary>Тип списания при удалении.</summary>
	public enum WriteoffType
	{
		/// <summary>Без списания.</summary>
		None,
		/// <summary>Списание на кафе.</summary>
		Cafe
	}

	/// <summary>Результат проверки деления заказа по кассам.</summary>
	public enum EspResultCode
	{
		/// <summary>Деление не нужно.</summary>
		NO,
		/// <summary>Заказ надо разделить.</summary>
		YES
	}

	/// <summary>Результат проверки деления заказа перед оплатой.</summary>
	public sealed class CheckSplitResult
	{
		/// <summary>Нужно ли деление.</summary>
		public EspResultCode CheckSplitRequiredResult { get; set; }
	}

	/// <summary>Тип заказа.</summary>
	public interface IOrderType
	{
		/// <summary>Тип обслуживания.</summary>
		OrderServiceTypes OrderServiceType { get; }
	}

	/// <summary>Причина удаления позиций.</summary>
	public interface IRemovalType
	{
		/// <summary>Название.</summary>
		string Name { get; }
		/// <summary>Тип списания.</summary>
		WriteoffType WriteoffType { get; }
	}

	/// <summary>Параметры списания удаляемых позиций.</summary>
	public sealed class WriteoffOptions
	{
		/// <summary>Причина удаления.</summary>
		public IRemovalType RemovalType { get; private set; }

		/// <summary>Автоматическое списание по причине удаления.</summary>
		public static WriteoffOptions Auto(IRemovalType removalType, IUser user = null) => new WriteoffOptions { RemovalType = removalType };
	}

	/// <summary>Гость (место) заказа.</summary>
	public interface IOrderGuestItem
	{
		/// <summary>Id гостя заказа.</summary>
		Guid Id { get; }
		/// <summary>Имя.</summary>
		string Name { get; }
	}

	/// <summary>Тип скидки.</summary>
	public interface IDiscountType
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Название.</summary>
		string Name { get; }
		/// <summary>Удалён.</summary>
		bool Deleted { get; }
		/// <summary>Активен.</summary>
		bool IsActive { get; }
		/// <summary>Можно применять выборочно.</summary>
		bool CanApplySelectively { get; }
		/// <summary>Скидка на произвольную сумму.</summary>
		bool DiscountByFlexibleSum { get; }
	}

	/// <summary>Скидка в заказе.</summary>
	public interface IDiscountItem
	{
		/// <summary>Тип скидки.</summary>
		IDiscountType DiscountType { get; }
	}

	/// <summary>Применённая скидка с суммами.</summary>
	public interface IAppliedDiscountItem
	{
		/// <summary>Скидка.</summary>
		IDiscountItem Discount { get; }
		/// <summary>Сумма скидки.</summary>
		decimal DiscountSum { get; }
		/// <summary>Сумма скидки по позициям.</summary>
		IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
	}

	/// <summary>Заказ.</summary>
	public interface IOrder
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Номер.</summary>
		int Number { get; }
		/// <summary>Статус.</summary>
		OrderStatus Status { get; }
		/// <summary>Оплаты.</summary>
		IReadOnlyList<IPaymentItem> Payments { get; }
		/// <summary>Позиции.</summary>
		IReadOnlyList<IOrderRootItem> Items { get; }
		/// <summary>Id гостей (клиентов) заказа.</summary>
		IReadOnlyList<Guid> CustomerIds { get; }
		/// <summary>Гости (места) заказа.</summary>
		IReadOnlyList<IOrderGuestItem> Guests { get; }
		/// <summary>Время открытия.</summary>
		DateTime OpenTime { get; }
		/// <summary>Время закрытия.</summary>
		DateTime? CloseTime { get; }
		/// <summary>Кассир.</summary>
		IUser Cashier { get; }
		/// <summary>Официант.</summary>
		IUser Waiter { get; }
		/// <summary>Сумма к оплате с учётом скидок.</summary>
		decimal ResultSum { get; }
		/// <summary>Сумма без скидок.</summary>
		decimal FullSum { get; }
		/// <summary>Сумма проведённых оплат.</summary>
		decimal ProcessedPaymentsSum { get; }
		/// <summary>Была предоплата.</summary>
		bool WasPrepaid { get; }
		/// <summary>Терминал последнего изменения.</summary>
		Guid LastChangedTerminalId { get; }
		/// <summary>Применённые скидки.</summary>
		IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
	}

	/// <summary>Заказ доставки.</summary>
	public interface IDeliveryOrder : IOrder
	{
		/// <summary>Клиент доставки.</summary>
		IClient Client { get; }
		/// <summary>Источник заказа.</summary>
		string OriginName { get; }
		/// <summary>Тип заказа.</summary>
		IOrderType OrderType { get; }
		/// <summary>Статус доставки.</summary>
		DeliveryStatus DeliveryStatus { get; }
		/// <summary>Фактическое время доставки.</summary>
		DateTime? ActualDeliverTime { get; }
		/// <summary>Ожидаемое время доставки.</summary>
		DateTime? ExpectedDeliverTime { get; }
		/// <summary>Комментарий проблемы.</summary>
		string ProblemComment { get; }
	}

	/// <summary>Корневая позиция заказа.</summary>
	public interface IOrderRootItem
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Удалена.</summary>
		bool Deleted { get; }
	}

	/// <summary>Позиция-модификатор.</summary>
	public interface IOrderModifierItem
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Продукт-модификатор.</summary>
		IProduct Product { get; }
		/// <summary>Количество.</summary>
		decimal Amount { get; }
		/// <summary>Сумма.</summary>
		decimal ResultSum { get; }
	}

	/// <summary>Позиция-блюдо.</summary>
	public interface IOrderProductItem : IOrderRootItem
	{
		/// <summary>Продукт.</summary>
		IProduct Product { get; }
		/// <summary>Количество.</summary>
		decimal Amount { get; }
		/// <summary>Сумма с модификаторами.</summary>
		decimal ResultSum { get; }
		/// <summary>Модификаторы.</summary>
		IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
		/// <summary>Статус.</summary>
		OrderItemStatus Status { get; }
	}

	/// <summary>Позиция-услуга.</summary>
	public interface IOrderServiceItem : IOrderRootItem
	{
		/// <summary>Услуга.</summary>
		IProduct Service { get; }
		/// <summary>Сумма.</summary>
		decimal ResultSum { get; }
	}

	/// <summary>Компонент составного блюда.</summary>
	public interface IOrderCompoundItemComponent
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Продукт.</summary>
		IProduct Product { get; }
		/// <summary>Сумма.</summary>
		decimal ResultSum { get; }
		/// <summary>Модификаторы компонента.</summary>
		IReadOnlyList<IOrderModifierItem> Modifiers { get; }
	}

	/// <summary>Составное блюдо (пицца из половинок).</summary>
	public interface IOrderCompoundItem : IOrderRootItem
	{
		/// <summary>Первый компонент.</summary>
		IOrderCompoundItemComponent PrimaryComponent { get; }
		/// <summary>Второй компонент.</summary>
		IOrderCompoundItemComponent SecondaryComponent { get; }
		/// <summary>Общие модификаторы.</summary>
		IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
		/// <summary>Количество.</summary>
		decimal Amount { get; }
	}
}

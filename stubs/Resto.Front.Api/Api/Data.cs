// Стенд вместо iiko Front: данные API — оплаты, номенклатура, организация, пользователи, гости, экраны, печать.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Data.Payments
{
	/// <summary>Вид типа оплаты.</summary>
	public enum PaymentTypeKind
	{
		/// <summary>Неизвестный.</summary>
		Unknown,
		/// <summary>Наличные.</summary>
		Cash,
		/// <summary>Банковская карта.</summary>
		Card,
		/// <summary>Безналичный расчёт.</summary>
		Credit,
		/// <summary>Списание.</summary>
		Writeoff,
		/// <summary>Ваучер.</summary>
		Voucher,
		/// <summary>Внешняя платёжная система плагина.</summary>
		External,
		/// <summary>SmartSale.</summary>
		SmartSale,
		/// <summary>Сбербанк.</summary>
		Sberbank,
		/// <summary>TRPOS.</summary>
		Trpos
	}

	/// <summary>Статус оплаты.</summary>
	public enum PaymentStatus
	{
		/// <summary>Добавлена.</summary>
		New,
		/// <summary>Проведена.</summary>
		Processed
	}

	/// <summary>Тип оплаты.</summary>
	public interface IPaymentType
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Название.</summary>
		string Name { get; }
		/// <summary>Вид.</summary>
		PaymentTypeKind Kind { get; }
	}

	/// <summary>Заготовка оплаты в сессии правки.</summary>
	public interface IPaymentItemStub
	{
		/// <summary>Id оплаты.</summary>
		Guid Id { get; }
	}

	/// <summary>Оплата в заказе.</summary>
	public interface IPaymentItem : IPaymentItemStub
	{
		/// <summary>Тип оплаты.</summary>
		IPaymentType Type { get; }
		/// <summary>Сумма.</summary>
		decimal Sum { get; }
		/// <summary>Статус.</summary>
		PaymentStatus Status { get; }
		/// <summary>Дополнительные данные.</summary>
		PaymentItemAdditionalData AdditionalData { get; }
		/// <summary>Внешняя (плагинная) оплата.</summary>
		bool IsExternal { get; }
	}

	/// <summary>Дополнительные данные оплаты.</summary>
	public abstract class PaymentItemAdditionalData
	{
	}

	/// <summary>Данные внешней оплаты.</summary>
	public class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
	{
		/// <summary>Пользовательские данные.</summary>
		public string CustomData { get; set; }
	}

	/// <summary>Данные оплаты iikoCard 5.1.</summary>
	public class IikoCard51PaymentItemAdditionalData : PaymentItemAdditionalData
	{
	}

	/// <summary>Данные оплаты списанием.</summary>
	public class WriteoffPaymentItemAdditionalData : PaymentItemAdditionalData
	{
	}
}

namespace Resto.Front.Api.Data.Assortment
{
	/// <summary>Продукт номенклатуры.</summary>
	public interface IProduct
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Название.</summary>
		string Name { get; }
		/// <summary>Артикул.</summary>
		string Number { get; }
		/// <summary>Цена.</summary>
		decimal Price { get; }
		/// <summary>Активен.</summary>
		bool IsActive { get; }
		/// <summary>Родительская группа или null.</summary>
		IProductGroup TryGetParent();
	}

	/// <summary>Группа продуктов.</summary>
	public interface IProductGroup
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Название.</summary>
		string Name { get; }
		/// <summary>Артикул.</summary>
		string Number { get; }
		/// <summary>Дочерние продукты.</summary>
		IEnumerable<IProduct> TryGetChildProducts();
		/// <summary>Дочерние группы.</summary>
		IEnumerable<IProductGroup> GetChildGroups();
		/// <summary>Дочерние группы.</summary>
		IEnumerable<IProductGroup> TryGetChildGroups();
		/// <summary>Родительская группа или null.</summary>
		IProductGroup TryGetParent();
	}

	/// <summary>Размер продукта.</summary>
	public interface IProductSize
	{
		/// <summary>Название.</summary>
		string Name { get; }
	}

	/// <summary>Модификатор внутри группового модификатора.</summary>
	public interface IChildModifier
	{
		/// <summary>Продукт-модификатор.</summary>
		IProduct Product { get; }
		/// <summary>Количество по умолчанию.</summary>
		int DefaultAmount { get; }
		/// <summary>Максимальное количество.</summary>
		int MaximumAmount { get; }
	}

	/// <summary>Групповой модификатор продукта.</summary>
	public interface IGroupModifier
	{
		/// <summary>Группа модификаторов.</summary>
		IProductGroup ProductGroup { get; }
		/// <summary>Минимальное количество.</summary>
		int MinimumAmount { get; }
		/// <summary>Максимальное количество.</summary>
		int MaximumAmount { get; }
		/// <summary>Модификаторы группы.</summary>
		IReadOnlyList<IChildModifier> Items { get; }
	}
}

namespace Resto.Front.Api.Data.Organization
{
	/// <summary>Точка продаж (касса).</summary>
	public interface IPointOfSale
	{
		/// <summary>Название.</summary>
		string Name { get; }
	}

	/// <summary>Группа терминалов.</summary>
	public interface ITerminalsGroup
	{
		/// <summary>Название.</summary>
		string Name { get; }
	}

	/// <summary>Терминал.</summary>
	public interface ITerminal
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Название.</summary>
		string Name { get; }
	}

	/// <summary>Ресторан.</summary>
	public interface IRestaurant
	{
		/// <summary>Название.</summary>
		string Name { get; }
	}
}

namespace Resto.Front.Api.Data.Organization.Sections
{
	/// <summary>Отделение ресторана.</summary>
	public interface IRestaurantSection
	{
		/// <summary>Название.</summary>
		string Name { get; }
	}
}

namespace Resto.Front.Api.Data.Security
{
	/// <summary>Пользователь iiko.</summary>
	public interface IUser
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Имя.</summary>
		string Name { get; }
	}

	/// <summary>Учётные данные для операций.</summary>
	public interface ICredentials
	{
	}
}

namespace Resto.Front.Api.Data.Brd
{
	/// <summary>Пол гостя.</summary>
	public enum Gender
	{
		/// <summary>Не указан.</summary>
		NotSpecified,
		/// <summary>Мужской.</summary>
		Male,
		/// <summary>Женский.</summary>
		Female
	}

	/// <summary>Телефон гостя.</summary>
	public interface IPhone
	{
		/// <summary>Основной.</summary>
		bool IsMain { get; }
		/// <summary>Номер.</summary>
		string Value { get; }
	}

	/// <summary>Почта гостя.</summary>
	public interface IEmail
	{
		/// <summary>Основная.</summary>
		bool IsMain { get; }
		/// <summary>Адрес.</summary>
		string Value { get; }
	}

	/// <summary>Гость (клиент) iiko.</summary>
	public interface IClient
	{
		/// <summary>Id.</summary>
		Guid Id { get; }
		/// <summary>Имя.</summary>
		string Name { get; }
		/// <summary>Фамилия.</summary>
		string Surname { get; }
		/// <summary>Дата рождения.</summary>
		DateTime? BirthDate { get; }
		/// <summary>Пол.</summary>
		Gender Gender { get; }
		/// <summary>Номер карты.</summary>
		string CardNumber { get; }
		/// <summary>Телефоны.</summary>
		IReadOnlyList<IPhone> Phones { get; }
		/// <summary>Адреса почты.</summary>
		IReadOnlyList<IEmail> Emails { get; }
	}

	/// <summary>Телефон для создания гостя.</summary>
	public class PhoneDto
	{
		/// <summary>Основной.</summary>
		public bool IsMain { get; set; }
		/// <summary>Номер.</summary>
		public string PhoneValue { get; set; }
	}

	/// <summary>Почта для правки гостя.</summary>
	public class EmailDto
	{
		/// <summary>Основная.</summary>
		public bool IsMain { get; set; }
		/// <summary>Адрес.</summary>
		public string EmailValue { get; set; }
	}
}

namespace Resto.Front.Api.Data.Common
{
	/// <summary>Вид изменения сущности.</summary>
	public enum EntityEventType
	{
		/// <summary>Создана.</summary>
		Created,
		/// <summary>Изменена.</summary>
		Updated,
		/// <summary>Удалена.</summary>
		Removed
	}

	/// <summary>Событие изменения сущности.</summary>
	public sealed class EntityChangedEventArgs<T>
	{
		/// <summary>Событие об изменении сущности.</summary>
		public EntityChangedEventArgs(T entity, EntityEventType eventType)
		{
			Entity = entity;
			EventType = eventType;
		}

		/// <summary>Сущность.</summary>
		public T Entity { get; }
		/// <summary>Вид изменения.</summary>
		public EntityEventType EventType { get; }
	}
}

namespace Resto.Front.Api.Data.Screens
{
	/// <summary>Экран iiko Front.</summary>
	public interface IScreen
	{
	}

	/// <summary>Экран с заказом.</summary>
	public interface IScreenWithOrder : IScreen
	{
		/// <summary>Заказ экрана.</summary>
		IOrder Order { get; }
	}

	/// <summary>Экран редактирования заказа.</summary>
	public interface IOrderEditScreen : IScreenWithOrder
	{
	}

	/// <summary>Экран оплаты заказа.</summary>
	public interface IOrderPayScreen : IScreenWithOrder
	{
	}
}

namespace Resto.Front.Api.Data.Cheques
{
	/// <summary>Дополнения к пречеку.</summary>
	public class BillCheque
	{
		/// <summary>Разметка перед подвалом.</summary>
		public XElement BeforeFooter { get; set; }
	}
}

namespace Resto.Front.Api.Data.Print
{
	/// <summary>Документ для печати.</summary>
	public class Document
	{
		/// <summary>Разметка.</summary>
		public XElement Markup { get; set; }
	}
}

namespace Resto.Front.Api.Data.Search
{
	/// <summary>Способ поиска.</summary>
	public enum SearchType
	{
		/// <summary>Точное совпадение телефона.</summary>
		TelephoneExactMatch,
		/// <summary>Точное совпадение.</summary>
		ExactMatch
	}

	/// <summary>Поля поиска гостей.</summary>
	[Flags]
	public enum ClientFields
	{
		/// <summary>Телефон.</summary>
		Telephone = 1,
		/// <summary>Номер карты.</summary>
		CardNumber = 2
	}
}

namespace Resto.Front.Api.Data.View
{
	/// <summary>Тип ввода в диалоге.</summary>
	public enum InputDialogTypes
	{
		/// <summary>Текст.</summary>
		Text,
		/// <summary>Число.</summary>
		Number
	}
}

namespace Resto.Front.Api.Data.Device
{
	/// <summary>Сведения о фискальном регистраторе.</summary>
	public interface ICashRegisterInfo
	{
		/// <summary>Название.</summary>
		string Name { get; }
	}

	/// <summary>Расширения кассового чека.</summary>
	public class CashRegisterChequeExtensions
	{
	}

	/// <summary>Результат действия перед чеком.</summary>
	public class BeforeDoCheckActionResult
	{
		/// <summary>Документы, печатаемые после чека.</summary>
		public List<Print.Document> AfterCheque { get; set; }
	}
}

namespace Resto.Front.Api.Data.Device.Tasks
{
	/// <summary>Кассовое задание (чек).</summary>
	public class ChequeTask
	{
		/// <summary>Id заказа.</summary>
		public Guid OrderId { get; set; }
		/// <summary>Номер заказа.</summary>
		public int OrderNumber { get; set; }
		/// <summary>Сторно.</summary>
		public bool IsRefund { get; set; }
	}
}

namespace Resto.Front.Api.Data.Device.Results
{
	/// <summary>Результат кассовой операции.</summary>
	public class PostResult
	{
		/// <summary>Успешно.</summary>
		public bool Success { get; set; }
	}
}

// Стенд вместо iiko Front: сущности хоста в памяти (пользователи, номенклатура, гости, оплаты, скидки).
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Host
{
	/// <summary>Пользователь iiko Front с PIN-кодом.</summary>
	public sealed class HostUser : IUser
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Имя.</summary>
		public string Name { get; set; }
		/// <summary>PIN-код.</summary>
		public string Pin { get; set; }
		/// <summary>Коды прав пользователя.</summary>
		public HashSet<string> Permissions { get; } = new HashSet<string>();
		/// <summary>Имя пользователя.</summary>
		public override string ToString() => Name;
	}

	/// <summary>Учётные данные пользователя.</summary>
	public sealed class HostCredentials : ICredentials
	{
		/// <summary>Учётные данные пользователя.</summary>
		public HostCredentials(HostUser user) => User = user;
		/// <summary>Пользователь.</summary>
		public HostUser User { get; }
	}

	/// <summary>Именованная сущность организации: терминал, группа, ресторан, отделение, касса.</summary>
	public sealed class HostPlace : ITerminal, ITerminalsGroup, IRestaurant, IRestaurantSection, IPointOfSale, ICashRegisterInfo
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Название.</summary>
		public string Name { get; set; }
		/// <summary>Название.</summary>
		public override string ToString() => Name;
	}

	/// <summary>Продукт (блюдо, модификатор или услуга).</summary>
	public sealed class HostProduct : IProduct
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Название.</summary>
		public string Name { get; set; }
		/// <summary>Артикул.</summary>
		public string Number { get; set; }
		/// <summary>Цена.</summary>
		public decimal Price { get; set; }
		/// <summary>Активен.</summary>
		public bool IsActive { get; set; } = true;
		/// <summary>Группа.</summary>
		public HostProductGroup Parent { get; set; }
		/// <summary>Касса (принтер), на которой пробивается продукт.</summary>
		public string CashRegister { get; set; }
		/// <summary>Групповые модификаторы.</summary>
		public List<IGroupModifier> GroupModifiers { get; } = new List<IGroupModifier>();
		/// <summary>Отделения, в меню которых продукт есть.</summary>
		public List<IRestaurantSection> Sections { get; } = new List<IRestaurantSection>();
		/// <summary>Родительская группа.</summary>
		public IProductGroup TryGetParent() => Parent;
		/// <summary>Название.</summary>
		public override string ToString() => Name;
	}

	/// <summary>Группа продуктов.</summary>
	public sealed class HostProductGroup : IProductGroup
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Название.</summary>
		public string Name { get; set; }
		/// <summary>Артикул.</summary>
		public string Number { get; set; }
		/// <summary>Родительская группа.</summary>
		public HostProductGroup Parent { get; set; }
		/// <summary>Продукты группы.</summary>
		public List<HostProduct> Products { get; } = new List<HostProduct>();
		/// <summary>Подгруппы.</summary>
		public List<HostProductGroup> Groups { get; } = new List<HostProductGroup>();
		/// <summary>Продукты группы.</summary>
		public IEnumerable<IProduct> TryGetChildProducts() => Products;
		/// <summary>Подгруппы.</summary>
		public IEnumerable<IProductGroup> GetChildGroups() => Groups;
		/// <summary>Подгруппы.</summary>
		public IEnumerable<IProductGroup> TryGetChildGroups() => Groups;
		/// <summary>Родительская группа.</summary>
		public IProductGroup TryGetParent() => Parent;
	}

	/// <summary>Модификатор в групповом модификаторе.</summary>
	public sealed class HostChildModifier : IChildModifier
	{
		/// <summary>Продукт-модификатор.</summary>
		public IProduct Product { get; set; }
		/// <summary>Количество по умолчанию.</summary>
		public int DefaultAmount { get; set; }
		/// <summary>Максимум.</summary>
		public int MaximumAmount { get; set; } = 1;
	}

	/// <summary>Групповой модификатор.</summary>
	public sealed class HostGroupModifier : IGroupModifier
	{
		/// <summary>Группа модификаторов.</summary>
		public IProductGroup ProductGroup { get; set; }
		/// <summary>Минимум.</summary>
		public int MinimumAmount { get; set; }
		/// <summary>Максимум.</summary>
		public int MaximumAmount { get; set; } = 1;
		/// <summary>Модификаторы.</summary>
		public List<HostChildModifier> Modifiers { get; } = new List<HostChildModifier>();
		/// <summary>Модификаторы.</summary>
		public IReadOnlyList<IChildModifier> Items => Modifiers;
	}

	/// <summary>Телефон или почта гостя.</summary>
	public sealed class HostContact : IPhone, IEmail
	{
		/// <summary>Основной.</summary>
		public bool IsMain { get; set; }
		/// <summary>Значение.</summary>
		public string Value { get; set; }
	}

	/// <summary>Гость (клиент) iiko.</summary>
	public sealed class HostClient : IClient
	{
		/// <summary>Гость с заданным id.</summary>
		public HostClient(Guid id) => Id = id;
		/// <summary>Id.</summary>
		public Guid Id { get; }
		/// <summary>Имя.</summary>
		public string Name { get; set; }
		/// <summary>Фамилия.</summary>
		public string Surname { get; set; }
		/// <summary>Дата рождения.</summary>
		public DateTime? BirthDate { get; set; }
		/// <summary>Пол.</summary>
		public Gender Gender { get; set; }
		/// <summary>Карта.</summary>
		public string CardNumber { get; set; }
		/// <summary>Телефоны.</summary>
		public List<HostContact> PhoneList { get; } = new List<HostContact>();
		/// <summary>Почта.</summary>
		public List<HostContact> EmailList { get; } = new List<HostContact>();
		/// <summary>Телефоны.</summary>
		public IReadOnlyList<IPhone> Phones => PhoneList;
		/// <summary>Почта.</summary>
		public IReadOnlyList<IEmail> Emails => EmailList;
	}

	/// <summary>Тип оплаты с ключом платёжной системы.</summary>
	public sealed class HostPaymentType : IPaymentType
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Название.</summary>
		public string Name { get; set; }
		/// <summary>Вид.</summary>
		public PaymentTypeKind Kind { get; set; }
		/// <summary>Ключ платёжной системы плагина.</summary>
		public string PaymentSystemKey { get; set; }
	}

	/// <summary>Оплата в заказе.</summary>
	public sealed class HostPaymentItem : IPaymentItem
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Тип.</summary>
		public IPaymentType Type { get; set; }
		/// <summary>Сумма.</summary>
		public decimal Sum { get; set; }
		/// <summary>Статус.</summary>
		public PaymentStatus Status { get; set; }
		/// <summary>Дополнительные данные.</summary>
		public PaymentItemAdditionalData AdditionalData { get; set; }
		/// <summary>Внешняя оплата.</summary>
		public bool IsExternal => Type?.Kind == PaymentTypeKind.External;
		/// <summary>Id транзакции платёжной системы.</summary>
		public Guid TransactionId { get; } = Guid.NewGuid();
	}

	/// <summary>Тип скидки.</summary>
	public sealed class HostDiscountType : IDiscountType
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Название.</summary>
		public string Name { get; set; }
		/// <summary>Удалён.</summary>
		public bool Deleted { get; set; }
		/// <summary>Активен.</summary>
		public bool IsActive { get; set; } = true;
		/// <summary>Выборочная.</summary>
		public bool CanApplySelectively { get; set; } = true;
		/// <summary>На произвольную сумму.</summary>
		public bool DiscountByFlexibleSum { get; set; } = true;
	}

	/// <summary>Скидка, применённая к заказу: суммы по позициям.</summary>
	public sealed class HostDiscount : IDiscountItem, IAppliedDiscountItem
	{
		/// <summary>Тип скидки.</summary>
		public IDiscountType DiscountType { get; set; }
		/// <summary>Скидка.</summary>
		public IDiscountItem Discount => this;
		/// <summary>Скидка по позициям.</summary>
		public Dictionary<Guid, decimal> ByItem { get; } = new Dictionary<Guid, decimal>();
		/// <summary>Скидка по позициям.</summary>
		public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId => ByItem;
		/// <summary>Сумма скидки.</summary>
		public decimal DiscountSum => ByItem.Values.Sum();
	}

	/// <summary>Причина удаления.</summary>
	public sealed class HostRemovalType : IRemovalType
	{
		/// <summary>Название.</summary>
		public string Name { get; set; }
		/// <summary>Тип списания.</summary>
		public WriteoffType WriteoffType { get; set; }
	}

	/// <summary>Гость (место) заказа.</summary>
	public sealed class HostGuest : IOrderGuestItem
	{
		/// <summary>Id.</summary>
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>Имя.</summary>
		public string Name { get; set; }
	}
}

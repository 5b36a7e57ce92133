using System;

namespace Clients.SailPlay.Params
{
	/// <summary>Вид идентификатора гостя в запросе.</summary>
	public enum UserIdParam
	{
		/// <summary>Телефон (user_phone).</summary>
		Phone = 0,
		/// <summary>Номер карты (origin_user_id).</summary>
		Magnetic = 1
	}

	/// <summary>Гость, из которого переносится аккаунт при слиянии.</summary>
	public enum FromUserParam
	{
		/// <summary>Номер карты (from_origin_user_id).</summary>
		Magnetic
	}

	/// <summary>Гость, в которого переносится аккаунт при слиянии.</summary>
	public enum ToUserParam
	{
		/// <summary>Телефон (to_user_phone).</summary>
		Phone
	}

	/// <summary>Параметры расчёта покупки (calc).</summary>
	public enum CalcParam
	{
		/// <summary>Корзина: номер позиции → товар.</summary>
		Purchase,
		/// <summary>Промокоды.</summary>
		Codes,
		/// <summary>Атрибуты заказа.</summary>
		Attributes,
		/// <summary>1 — учитывать списание баллов.</summary>
		UseBonuses,
		/// <summary>Сколько баллов гость хочет списать.</summary>
		RequestedBonusesAmount,
		/// <summary>Номер карты гостя.</summary>
		Card,
		/// <summary>Телефон гостя.</summary>
		Phone
	}

	/// <summary>Параметры новой покупки (purchases/new).</summary>
	public enum CreatePurchaseParam
	{
		/// <summary>Списываемые баллы.</summary>
		BonusesDiscount,
		/// <summary>Номер заказа.</summary>
		Number,
		/// <summary>Промокоды.</summary>
		Codes,
		/// <summary>Корзина: номер позиции → товар.</summary>
		Cart,
		/// <summary>Атрибуты заказа.</summary>
		Attributes,
		/// <summary>1 — отправить гостю чек на почту.</summary>
		Email
	}

	/// <summary>Поля нового гостя (users/add).</summary>
	public enum CreateUserParam
	{
		/// <summary>Имя.</summary>
		Firstname,
		/// <summary>Фамилия.</summary>
		Lastname,
		/// <summary>Дата рождения.</summary>
		Birthday,
		/// <summary>Пол (перечисление с членами Male/Female).</summary>
		Gender,
		/// <summary>Почта.</summary>
		Email
	}

	/// <summary>Изменяемые поля гостя (users/update).</summary>
	public enum UpdateUserParam
	{
		/// <summary>Дата рождения.</summary>
		Birthday,
		/// <summary>Фамилия.</summary>
		Lastname,
		/// <summary>Имя.</summary>
		Firstname,
		/// <summary>Отчество.</summary>
		Middlename,
		/// <summary>Пол.</summary>
		Gender
	}

	/// <summary>Кассир, добавивший теги гостю.</summary>
	public class AddTagsParams
	{
		/// <summary>Идентификатор кассира.</summary>
		public Guid CashierId { get; set; }

		/// <summary>Имя кассира.</summary>
		public string CashierName { get; set; }
	}
}

// Стенд вместо сервера iikoWaiter: модели запросов и ответов внешней лояльности.
using System;
using System.Collections.Generic;

namespace Server.IikoWaiter.Models
{
	/// <summary>Запрос привязки гостя.</summary>
	public sealed class CheckinRequest
	{
		/// <summary>Телефон или номер карты.</summary>
		public string Value { get; set; }
	}

	/// <summary>Ответ на привязку гостя.</summary>
	public sealed class CheckinResponse
	{
	}

	/// <summary>Лояльность гостя заказа.</summary>
	public sealed class LoyaltyResponse
	{
		/// <summary>Артикулы любимых блюд.</summary>
		public List<string> ProductSKUs { get; set; }

		/// <summary>Предложения.</summary>
		public List<object> Suggestions { get; set; }

		/// <summary>Кошельки гостя.</summary>
		public List<UserWallet> UserWallets { get; set; }
	}

	/// <summary>Кошелёк гостя.</summary>
	public sealed class UserWallet
	{
		/// <summary>Тип оплаты кошелька.</summary>
		public Guid Id { get; set; }

		/// <summary>Название.</summary>
		public string Name { get; set; }

		/// <summary>Баланс.</summary>
		public decimal Balance { get; set; }
	}

	/// <summary>Пределы оплаты.</summary>
	public sealed class PaymentLimitsResponse
	{
		/// <summary>Сумма, которую можно оплатить бонусами.</summary>
		public decimal BonusSum { get; set; }

		/// <summary>Сумма, которую можно оплатить депозитом.</summary>
		public decimal DepositSum { get; set; }
	}
}

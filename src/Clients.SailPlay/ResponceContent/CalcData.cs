using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
	/// <summary>Расчёт покупки (purchases/calc): цены со скидками, баллы, применённые и возможные акции.</summary>
	public class CalcData : BaseSailPlayResponceContent
	{
		/// <summary>Корзина после расчёта.</summary>
		[JsonProperty("cart")]
		public CartData Cart { get; set; }

		/// <summary>Применённые акции.</summary>
		[JsonProperty("marketing_actions_applied")]
		public List<AppliedMarketingAction> MarketingActionsApplied { get; set; }

		/// <summary>Акции, которые гость получит, добавив товары.</summary>
		[JsonProperty("possible_marketing_actions")]
		public List<PossibleMarketingAction> PossibleMarketingActions { get; set; }
	}

	/// <summary>Применённая к расчёту акция.</summary>
	public class AppliedMarketingAction
	{
		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Атрибуты акции (all_guests, Show, Image, Subtitle, Type и др.).</summary>
		[JsonProperty("attributes")]
		public Dictionary<string, string> Attributes { get; set; }
	}

	/// <summary>Возможная акция.</summary>
	public class PossibleMarketingAction
	{
		/// <summary>Награды акции.</summary>
		[JsonProperty("rewards")]
		public List<Reward> Rewards { get; set; }
	}

	/// <summary>Ответ на новую покупку (purchases/new).</summary>
	public class PurchaseResponceContent : BaseSailPlayResponceContent
	{
	}

	/// <summary>Ответ на удаление покупки (purchases/delete).</summary>
	public class DeletedPurchaseResponceContent : BaseSailPlayResponceContent
	{
	}

	/// <summary>Категории тегов.</summary>
	public class CategoriesResponceContent : BaseSailPlayResponceContent
	{
		/// <summary>Категории.</summary>
		[JsonProperty("data")]
		public List<TagCategory> Data { get; set; } = new();
	}

	/// <summary>Категория тегов.</summary>
	public class TagCategory
	{
		/// <summary>Идентификатор.</summary>
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }
	}

	/// <summary>Теги одной категории.</summary>
	public class CategoryTagsResponceContent : BaseSailPlayResponceContent
	{
		/// <summary>Теги и вложенные категории.</summary>
		[JsonProperty("data")]
		public List<CategoryTag> Data { get; set; } = new();
	}

	/// <summary>Тег категории или вложенная категория.</summary>
	public class CategoryTag
	{
		/// <summary>Имя.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Это вложенная категория, а не тег.</summary>
		[JsonProperty("is_category")]
		public bool IsCategory { get; set; }
	}

	/// <summary>Атрибуты покупок партнёра.</summary>
	public class PurchaseAttributesResponceContent : BaseSailPlayResponceContent
	{
		/// <summary>Атрибуты.</summary>
		[JsonProperty("attributes")]
		public List<PurchaseAttribute> Attributes { get; set; } = new();
	}

	/// <summary>Атрибут покупки.</summary>
	public class PurchaseAttribute
	{
		/// <summary>Псевдоним атрибута.</summary>
		[JsonProperty("alias")]
		public string Alias { get; set; }
	}

	/// <summary>Промокоды (promocodes/search и promocodes/list-for-user).</summary>
	public class PromocodesResponceContent : BaseSailPlayResponceContent
	{
		/// <summary>Промокоды.</summary>
		[JsonProperty("promocodes")]
		public List<Promocode> Promocodes { get; set; } = new();
	}

	/// <summary>Ответ на вход магазина (login).</summary>
	public class LoginResponceContent : BaseSailPlayResponceContent
	{
		/// <summary>Токен для остальных запросов.</summary>
		[JsonProperty("token")]
		public string Token { get; set; }
	}
}

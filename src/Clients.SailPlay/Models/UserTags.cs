using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
	/// <summary>Теги гостя (users/tags/list): события-флаги.</summary>
	public class UserTags : BaseSailPlayResponceContent
	{
		/// <summary>События гостя.</summary>
		[JsonProperty("events")]
		public List<UserTagEvent> Events { get; set; } = new();
	}

	/// <summary>Событие гостя; тег — событие вида flag.</summary>
	public class UserTagEvent
	{
		/// <summary>Вид события.</summary>
		[JsonProperty("kind")]
		public string Kind { get; set; }

		/// <summary>Событие сети.</summary>
		[JsonProperty("is_chains_event")]
		public bool IsChainsEvent { get; set; }

		/// <summary>Событие для кампаний.</summary>
		[JsonProperty("is_campaigns_event")]
		public bool IsCampaignsEvent { get; set; }

		/// <summary>Имя тега.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }
	}

	/// <summary>Атрибуты гостя (users/attributes): любимые, рекомендованные и бонусные блюда.</summary>
	public class UserAttributes : BaseSailPlayResponceContent
	{
		/// <summary>Атрибуты.</summary>
		[JsonProperty("result")]
		public UserAttributesResult Result { get; set; }
	}

	/// <summary>Атрибуты гостя со списками блюд.</summary>
	public class UserAttributesResult
	{
		/// <summary>Любимые блюда.</summary>
		[JsonProperty("favourite_dish")]
		public List<UserAttributesResultValue> FavouriteDish { get; set; }

		/// <summary>Рекомендованные блюда.</summary>
		[JsonProperty("recommended_dish")]
		public List<UserAttributesResultValue> RecommendedDish { get; set; }

		/// <summary>Бонусные блюда.</summary>
		[JsonProperty("bonus_dish")]
		public List<UserAttributesResultValue> BonusDish { get; set; }
	}

	/// <summary>Значение атрибута гостя.</summary>
	public class UserAttributesResultValue
	{
		/// <summary>Артикулы через запятую или точку с запятой.</summary>
		[JsonProperty("value")]
		public string Value { get; set; }
	}

	/// <summary>Разбор значений атрибутов гостя.</summary>
	public static class UserAttributeValueExtensions
	{
		/// <summary>Артикулы из значения атрибута.</summary>
		public static IEnumerable<string> GetSkus(this string value)
			=> (value ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);
	}
}

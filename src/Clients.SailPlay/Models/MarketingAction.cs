using System.Collections.Generic;
using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
	/// <summary>Акция с остатком привилегии гостя (остаток чеков, рублей или позиций).</summary>
	public class MarketingAction
	{
		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Описание.</summary>
		[JsonProperty("description")]
		public string Description { get; set; }

		/// <summary>Осталось чеков.</summary>
		[JsonProperty("remaining_count")]
		public decimal? RemainingCount { get; set; }

		/// <summary>Осталось скидки в рублях.</summary>
		[JsonProperty("remaining_discount")]
		public decimal? RemainingDiscount { get; set; }

		/// <summary>Осталось позиций.</summary>
		[JsonProperty("remaining_quantity")]
		public decimal? RemainingQuantity { get; set; }
	}

	/// <summary>Остатки акций гостя (users/actions-balance).</summary>
	public class ActionsBalance : BaseSailPlayResponceContent
	{
		/// <summary>Акции с остатками.</summary>
		[JsonProperty("marketing_action_info")]
		public ReadOnlyCollection<MarketingAction> MarketingActionInfo { get; set; }
	}

	/// <summary>Список акций (marketing-actions/list).</summary>
	public class MarketingActions : BaseSailPlayResponceContent
	{
		/// <summary>Акции.</summary>
		[JsonProperty("marketing_action_items")]
		public List<MarketingActionItem> MarketingActionItems { get; set; }
	}

	/// <summary>Акция из списка акций.</summary>
	public class MarketingActionItem
	{
		/// <summary>Состояние акции (2 — активна).</summary>
		[JsonProperty("status")]
		public int Status { get; set; }

		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Атрибуты акции (type, Personal, all_guests, Show, Image и др.).</summary>
		[JsonProperty("attributes")]
		public Dictionary<string, string> Attributes { get; set; } = new();
	}
}

using System.Collections.Generic;
using Clients.SailPlay.Enums;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
	/// <summary>Промокод SailPlay.</summary>
	public class Promocode
	{
		/// <summary>Номер промокода.</summary>
		[JsonProperty("number")]
		public string Number { get; set; }

		/// <summary>Промокод можно применить.</summary>
		[JsonProperty("can_be_applied")]
		public bool CanBeApplied { get; set; }

		/// <summary>Акции промокода (promocodes/search).</summary>
		[JsonProperty("marketing_action")]
		public List<PromocodeAction> MarketingAction { get; set; } = new();

		/// <summary>Акции, которые промокод даст гостю (promocodes/list-for-user).</summary>
		[JsonProperty("possible_marketing_action")]
		public List<PromocodeAction> PossibleMarketingAction { get; set; } = new();
	}

	/// <summary>Акция промокода.</summary>
	public class PromocodeAction
	{
		/// <summary>Идентификатор акции.</summary>
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Псевдоним.</summary>
		[JsonProperty("alias")]
		public string Alias { get; set; }

		/// <summary>Описание.</summary>
		[JsonProperty("description")]
		public string Description { get; set; }
	}
}

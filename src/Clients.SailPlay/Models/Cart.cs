using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
	/// <summary>Позиция корзины, отправляемая в SailPlay (ключ корзины — номер позиции).</summary>
	public class Product
	{
		/// <summary>Номер позиции.</summary>
		[JsonProperty("num")]
		public int Id { get; set; }

		/// <summary>Артикул.</summary>
		[JsonProperty("sku")]
		public string Sku { get; set; }

		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Количество.</summary>
		[JsonProperty("quantity")]
		public decimal Quantity { get; set; }

		/// <summary>Сумма позиции.</summary>
		[JsonProperty("price")]
		public decimal Price { get; set; }

		/// <summary>Уже применённая скидка.</summary>
		[JsonProperty("discount")]
		public decimal Discount { get; set; }

		/// <summary>Позиция — модификатор.</summary>
		[JsonProperty("is_modifier")]
		public bool IsModifer { get; set; }

		/// <summary>Номер родительской позиции модификатора.</summary>
		[JsonProperty("parent_num", NullValueHandling = NullValueHandling.Ignore)]
		public int? ParentPositionNum { get; set; }
	}

	/// <summary>Корзина после расчёта SailPlay.</summary>
	public class CartData
	{
		/// <summary>Позиции.</summary>
		[JsonProperty("positions")]
		public ReadOnlyCollection<PurchaseCartPosition> Positions { get; set; }

		/// <summary>Баллов будет начислено за покупку.</summary>
		[JsonProperty("total_points")]
		public decimal TotalPoints { get; set; }

		/// <summary>Сколько баллов гость может списать на эту покупку.</summary>
		[JsonProperty("total_discount_points_max_for_user")]
		public int? TotalDiscountPointsMaxForUser { get; set; }

		/// <summary>Тексты для чека.</summary>
		[JsonProperty("text_blocks")]
		public List<TextBlock> TextBlocks { get; set; } = new();
	}

	/// <summary>Позиция корзины после расчёта.</summary>
	public class PurchaseCartPosition
	{
		/// <summary>Номер позиции (как в отправленной корзине).</summary>
		[JsonProperty("num")]
		public int Num { get; set; }

		/// <summary>Сумма позиции до скидок.</summary>
		[JsonProperty("price")]
		public decimal Price { get; set; }

		/// <summary>Сумма после скидки и списания баллов.</summary>
		[JsonProperty("new_price")]
		public decimal NewPrice { get; set; }

		/// <summary>Скидка деньгами по акциям.</summary>
		[JsonProperty("discount")]
		public decimal Discount { get; set; }

		/// <summary>Баллы, списанные на позицию.</summary>
		[JsonProperty("discount_points")]
		public decimal DiscountPoints { get; set; }

		/// <summary>Товар позиции.</summary>
		[JsonProperty("product")]
		public Product Product { get; set; }
	}

	/// <summary>Текст для чека.</summary>
	public class TextBlock
	{
		/// <summary>Текст.</summary>
		[JsonProperty("value")]
		public string Value { get; set; }
	}

	/// <summary>Награда возможной акции: товары, которые её дают.</summary>
	public class Reward
	{
		/// <summary>Артикулы товаров.</summary>
		[JsonProperty("skus")]
		public List<string> Skus { get; set; } = new();
	}
}

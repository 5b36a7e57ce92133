using System;
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
	/// <summary>Гость SailPlay (users/info, users/add, users/update, users/merge).</summary>
	public class UserData : BaseSailPlayResponceContent
	{
		/// <summary>Идентификатор гостя в SailPlay.</summary>
		[JsonProperty("id")]
		public long? Id { get; set; }

		/// <summary>Телефон.</summary>
		[JsonProperty("phone")]
		public string Phone { get; set; }

		/// <summary>Номер карты гостя.</summary>
		[JsonProperty("origin_user_id")]
		public string OriginUserId { get; set; }

		/// <summary>Имя.</summary>
		[JsonProperty("first_name")]
		public string FirstName { get; set; }

		/// <summary>Отчество.</summary>
		[JsonProperty("middle_name")]
		public string MiddleName { get; set; }

		/// <summary>Фамилия.</summary>
		[JsonProperty("last_name")]
		public string LastName { get; set; }

		/// <summary>Почта.</summary>
		[JsonProperty("email")]
		public string Email { get; set; }

		/// <summary>Дата рождения.</summary>
		[JsonProperty("birth_date")]
		public DateTime? BirthDate { get; set; }

		/// <summary>Баллы гостя.</summary>
		[JsonProperty("points")]
		public UserPoints Points { get; set; }

		/// <summary>История действий (при запросе с history=1).</summary>
		[JsonProperty("history")]
		public List<HistoryRow> History { get; set; }
	}

	/// <summary>Баллы гостя.</summary>
	public class UserPoints
	{
		/// <summary>Подтверждённые баллы: их можно списать.</summary>
		[JsonProperty("confirmed")]
		public decimal Confirmed { get; set; }
	}

	/// <summary>Строка истории гостя.</summary>
	public class HistoryRow
	{
		/// <summary>Время действия.</summary>
		[JsonProperty("action_date")]
		public DateTimeOffset ActionDate { get; set; }

		/// <summary>Вид действия: purchase, gift_purchase, extra, registration и т. п.</summary>
		[JsonProperty("action")]
		public string Action { get; set; }

		/// <summary>Название.</summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>Номер заказа покупки.</summary>
		[JsonProperty("order_num")]
		public string OrderNum { get; set; }

		/// <summary>Начислено баллов.</summary>
		[JsonProperty("points_delta")]
		public int? PointsDelta { get; set; }

		/// <summary>Списано баллов.</summary>
		[JsonProperty("debited_points_delta")]
		public int? DebitedPointsDelta { get; set; }

		/// <summary>Сумма покупки.</summary>
		[JsonProperty("price")]
		public decimal Price { get; set; }
	}
}

/*
 * Maps the typed parameter enums to SailPlay API field names and turns field values into request
 * strings. Each Name overload reads a fixed table, except the guest overload, which needs none.
 * Format is separate from the tables and takes the already-mapped field name, so its sex rule
 * matches the API name, not the enum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Clients.SailPlay.Params;
using Newtonsoft.Json;

namespace Clients.SailPlay.RequestContent
{
	/// <summary>Имена полей запросов SailPlay API v2 и запись значений в эти поля.</summary>
	public static class RequestFields
	{
		/// <summary>
		/// The Name overloads read these tables with the indexer, so an enum value missing from a
		/// table throws KeyNotFoundException rather than producing a field name.
		/// </summary>
		private static readonly Dictionary<CalcParam, string> CalcFields = new()
		{
			{ CalcParam.Purchase, "cart" },
			{ CalcParam.Codes, "promocodes" },
			{ CalcParam.Attributes, "purchase_attributes" },
			{ CalcParam.UseBonuses, "use_points" },
			{ CalcParam.RequestedBonusesAmount, "requested_points" },
			{ CalcParam.Card, "origin_user_id" },
			{ CalcParam.Phone, "user_phone" }
		};

		private static readonly Dictionary<CreatePurchaseParam, string> PurchaseFields = new()
		{
			{ CreatePurchaseParam.BonusesDiscount, "points_rate" },
			{ CreatePurchaseParam.Number, "order_num" },
			{ CreatePurchaseParam.Codes, "promocodes" },
			{ CreatePurchaseParam.Cart, "cart" },
			{ CreatePurchaseParam.Attributes, "purchase_attributes" },
			{ CreatePurchaseParam.Email, "email" }
		};

		private static readonly Dictionary<CreateUserParam, string> CreateUserFields = new()
		{
			{ CreateUserParam.Firstname, "first_name" },
			{ CreateUserParam.Lastname, "last_name" },
			{ CreateUserParam.Birthday, "birth_date" },
			{ CreateUserParam.Gender, "sex" },
			{ CreateUserParam.Email, "email" }
		};

		private static readonly Dictionary<UpdateUserParam, string> UpdateUserFields = new()
		{
			{ UpdateUserParam.Birthday, "birth_date" },
			{ UpdateUserParam.Lastname, "last_name" },
			{ UpdateUserParam.Firstname, "first_name" },
			{ UpdateUserParam.Middlename, "middle_name" },
			{ UpdateUserParam.Gender, "sex" }
		};

		/// <summary>Поле идентификатора гостя: телефон или номер карты.</summary>
		public static string Name(UserIdParam param) => param == UserIdParam.Phone ? "user_phone" : "origin_user_id";

		/// <summary>Поле параметра расчёта.</summary>
		public static string Name(CalcParam param) => CalcFields[param];

		/// <summary>Поле параметра новой покупки.</summary>
		public static string Name(CreatePurchaseParam param) => PurchaseFields[param];

		/// <summary>Поле нового гостя.</summary>
		public static string Name(CreateUserParam param) => CreateUserFields[param];

		/// <summary>Изменяемое поле гостя.</summary>
		public static string Name(UpdateUserParam param) => UpdateUserFields[param];

		/// <summary>
		/// Значение поля строкой: даты как yyyy-MM-dd, пол как 1/2, числа без культуры, списки и объекты как JSON; null — поле не передаётся.
		/// </summary>
		public static string Format(string field, object value)
		{
			switch (value)
			{
				case null:
					return null;
				case string text:
					return text;
				case DateTime date:
					return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				// Any enum is accepted for sex, and only its name counts. Male gives 1, Female
				// gives 2, and any other name gives null, the same result as a null value.
				case Enum gender when field == "sex":
					var name = gender.ToString();
					return name == "Male" ? "1" : name == "Female" ? "2" : null;
				case Guid guid:
					return guid.ToString();
				// An enum in any field other than sex is not primitive, so it skips this case and
				// is written by JSON as its number. Bool is primitive and gives True or False.
				// Numbers ignore the thread culture, so 1.5m gives 1.5, where a culture using a
				// comma would give 1,5.
				case IConvertible convertible when value.GetType().IsPrimitive || value is decimal:
					return convertible.ToString(CultureInfo.InvariantCulture);
				default:
					// Lists and other objects become JSON, so a List<string> holding a and b gives
					// ["a","b"].
					return JsonConvert.SerializeObject(value);
			}
		}
	}
}

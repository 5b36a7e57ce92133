using System;
using Newtonsoft.Json;

namespace Clients.SailPlay.Enums
{
	/// <summary>
	/// Статус ответа SailPlay (поле "status"): SailPlay отвечает только "ok" или "error".
	/// </summary>
	[JsonConverter(typeof(ResponceStatusJsonConverter))]
	public enum ResponceStatus
	{
		/// <summary>Запрос выполнен ("ok").</summary>
		Ok = 0,
		/// <summary>Запрос не выполнен ("error").</summary>
		Error = 1
	}

	/// <summary>Чтение и запись статуса SailPlay строкой "ok"/"error".</summary>
	public sealed class ResponceStatusJsonConverter : JsonConverter
	{
		/// <summary>Подходит для статуса и статуса, допускающего null.</summary>
		public override bool CanConvert(Type objectType) => objectType == typeof(ResponceStatus) || objectType == typeof(ResponceStatus?);

		/// <summary>Читает "ok"/"success" как успех, остальное как ошибку.</summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A JSON null stays null only for the nullable status; a plain status field reads it
			// as Error.
			if (reader.TokenType == JsonToken.Null)
				return objectType == typeof(ResponceStatus?) ? null : (object)ResponceStatus.Error;

			var value = Convert.ToString(reader.Value);
			// Case is ignored, and "success" counts as Ok too; any other text, number or boolean
			// reads as Error. Writing emits only "ok" or "error", so a read "success" is written
			// back as "ok".
			return string.Equals(value, "ok", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "success", StringComparison.OrdinalIgnoreCase)
				? ResponceStatus.Ok
				: ResponceStatus.Error;
		}

		/// <summary>Пишет "ok" или "error".</summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			=> writer.WriteValue((ResponceStatus)value == ResponceStatus.Ok ? "ok" : "error");
	}
}

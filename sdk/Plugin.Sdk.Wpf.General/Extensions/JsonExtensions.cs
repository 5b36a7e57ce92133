using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Plugin.Sdk.Extensions
{
	/// <summary>JSON и разбор строк.</summary>
	public static class JsonExtensions
	{
		/// <summary>Объект в JSON.</summary>
		public static string ToJson(this object value, Formatting formatting = Formatting.None) => JsonConvert.SerializeObject(value, formatting);

		/// <summary>Объект из JSON (null для пустой строки).</summary>
		public static T GetObjectFromJson<T>(this string json) => string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);

		/// <summary>Целое из строки по правилам культуры (null — 0, неверная строка — FormatException).</summary>
		public static int ToInt(this string value, CultureInfo culture) => Convert.ToInt32(value, culture);
	}
}

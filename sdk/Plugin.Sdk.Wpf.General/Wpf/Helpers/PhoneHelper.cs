using System;
using System.Globalization;
using System.Linq;

namespace Plugin.Sdk.Wpf.Helpers
{
	/// <summary>Телефонные номера стран, где работает плагин: код страны, определение страны по номеру, проверка.</summary>
	public static class PhoneHelper
	{
		/// <summary>Страны: ISO-код, телефонный код, длина национального номера. Первая — страна по умолчанию.</summary>
		private static readonly (string Iso2, string Code, int Length)[] Countries =
		{
			("RU", "7", 10), ("KZ", "7", 10), ("BY", "375", 9), ("UA", "380", 9), ("UZ", "998", 9), ("KG", "996", 9),
			("TJ", "992", 9), ("AZ", "994", 9), ("GE", "995", 9), ("AM", "374", 8), ("MD", "373", 8)
		};

		/// <summary>Телефонный код страны региона культуры, например «+7»; для неизвестного региона — код России.</summary>
		public static string GetPhoneCode(CultureInfo culture)
		{
			string iso2 = null;
			try
			{
				iso2 = new RegionInfo(culture.Name).TwoLetterISORegionName;
			}
			catch (ArgumentException)
			{
			}

			var country = Countries.FirstOrDefault(c => c.Iso2 == iso2);
			return "+" + (country.Code ?? Countries[0].Code);
		}

		/// <summary>ISO-код страны (например, «RU») по номеру или null, если номер не распознан.</summary>
		public static string GetCountryIso2String(string phone) => Match(phone)?.Iso2;

		/// <summary>Похож ли текст на полный номер телефона: цифры, «+» в начале, пробелы, скобки, дефисы; код страны и длина верны.</summary>
		public static bool IsValid(string phone)
		{
			if (string.IsNullOrWhiteSpace(phone))
				return false;

			var text = phone.Trim();
			if (text.Skip(1).Contains('+') || text.Any(c => !char.IsDigit(c) && "+ -()".IndexOf(c) < 0))
				return false;

			return Match(text) != null;
		}

		/// <summary>Разбирает номер на код страны и национальный номер (российский «8XXXXXXXXXX» — как «+7XXXXXXXXXX»).</summary>
		internal static bool TryParse(string phone, out string code, out string national)
		{
			var country = Match(phone, out var digits);
			code = country?.Code;
			national = country == null ? null : digits.Substring(country.Value.Code.Length);
			return country != null;
		}

		private static (string Iso2, string Code, int Length)? Match(string phone) => Match(phone, out _);

		private static (string Iso2, string Code, int Length)? Match(string phone, out string digits)
		{
			digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
			if (digits.Length == 11 && digits[0] == '8')
				digits = "7" + digits.Substring(1);

			foreach (var country in Countries)
			{
				if (digits.Length != country.Code.Length + country.Length || !digits.StartsWith(country.Code, StringComparison.Ordinal))
					continue;

				// У России и Казахстана общий код 7: казахстанские номера начинаются с 6 или 7.
				if (country.Code == "7" && (digits[1] == '6' || digits[1] == '7') != (country.Iso2 == "KZ"))
					continue;

				return country;
			}

			return null;
		}
	}
}

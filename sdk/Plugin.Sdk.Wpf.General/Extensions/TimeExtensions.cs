using System;

namespace Plugin.Sdk.Extensions
{
	/// <summary>Интервалы из чисел: 10.Seconds().</summary>
	public static class TimeExtensions
	{
		/// <summary>Столько миллисекунд.</summary>
		public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);

		/// <summary>Столько секунд.</summary>
		public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

		/// <summary>Столько минут.</summary>
		public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
	}
}

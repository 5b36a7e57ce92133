namespace Plugin.Sdk.Wpf.Services
{
	/// <summary>Ключи кистей в словарях тем (Themes/Light.xaml, Themes/Dark.xaml).</summary>
	internal static class ThemeKeys
	{
		/// <summary>Фон окон и панелей.</summary>
		public const string Background = "Sdk.Background";
		/// <summary>Основной цвет текста.</summary>
		public const string Foreground = "Sdk.Foreground";
		/// <summary>Рамки.</summary>
		public const string Border = "Sdk.Border";
		/// <summary>Фон полей ввода.</summary>
		public const string InputBackground = "Sdk.InputBackground";
		/// <summary>Фон панели состояния без оценки.</summary>
		public const string StatusDefault = "Sdk.Status.Default";
		/// <summary>Фон панели состояния: успех.</summary>
		public const string StatusSuccess = "Sdk.Status.Success";
		/// <summary>Фон панели состояния: положительный итог.</summary>
		public const string StatusPositive = "Sdk.Status.Positive";
		/// <summary>Фон панели состояния: предупреждение.</summary>
		public const string StatusWarning = "Sdk.Status.Warning";
		/// <summary>Фон панели состояния: ошибка.</summary>
		public const string StatusError = "Sdk.Status.Error";
	}
}

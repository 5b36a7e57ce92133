using Plugin.Sdk.Wpf.Helpers;

namespace Plugin.Sdk.Wpf.Converters.Presenters
{
	/// <summary>Представление телефона для показа: «+7 (999) 123-45-67».</summary>
	public class PhonePresenter
	{
		/// <summary>Форматирует распознанный номер; нераспознанный возвращает как есть.</summary>
		public string Convert(string phone)
		{
			if (!PhoneHelper.TryParse(phone, out var code, out var national))
				return phone;

			var area = national.Substring(0, national.Length - 7);
			var local = national.Substring(national.Length - 7);
			return $"+{code} ({area}) {local.Substring(0, 3)}-{local.Substring(3, 2)}-{local.Substring(5, 2)}";
		}
	}
}

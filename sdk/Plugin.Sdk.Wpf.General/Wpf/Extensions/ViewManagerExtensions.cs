using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions
{
	/// <summary>Расширения окна iiko Front для плагина.</summary>
	public static class ViewManagerExtensions
	{
		/// <summary>Запрашивает PIN-код администратора на экранной клавиатуре iiko и проверяет его в iiko Front.</summary>
		public static bool CheckAdminPermission(this IViewManager viewManager)
		{
			var pin = viewManager.ShowKeyboard("Введите PIN-код администратора", isPassword: true);
			if (string.IsNullOrEmpty(pin))
				return false;

			try
			{
				return PluginContext.Operations.AuthenticateByPin(pin) != null;
			}
			catch (EntityNotFoundException)
			{
				viewManager.ShowErrorPopup("Неверный PIN-код.");
				return false;
			}
		}
	}
}

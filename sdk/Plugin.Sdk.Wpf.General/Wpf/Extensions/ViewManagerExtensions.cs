using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions
{
	/// <summary>Расширения окна iiko Front для плагина.</summary>
	public static class ViewManagerExtensions
	{
		/// <summary>Код права администратора в iiko Front.</summary>
		public const string AdminPermissionCode = "ADMIN";

		/// <summary>Запрашивает PIN-код администратора на экранной клавиатуре iiko и проверяет в iiko Front, что у его владельца есть право администратора.</summary>
		public static bool CheckAdminPermission(this IViewManager viewManager)
		{
			var pin = viewManager.ShowKeyboard("Введите PIN-код администратора", isPassword: true);
			// An empty or cancelled entry counts as no permission, and iiko is not asked.
			if (string.IsNullOrEmpty(pin))
				return false;

			try
			{
				var credentials = PluginContext.Operations.AuthenticateByPin(pin);
				return credentials != null && PluginContext.Operations.CheckPermission(credentials, AdminPermissionCode);
			}
			catch (EntityNotFoundException)
			{
				viewManager.ShowErrorPopup("Неверный PIN-код.");
				return false;
			}
		}
	}
}

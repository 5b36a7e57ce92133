using Autofac;
using Resto.Front.Api;

namespace Plugin.App
{
	/// <summary>
	/// Контекст плагина для кода Plugin.App.*: контейнер SDK и уведомления iiko
	/// (имя совпадает с Resto.Front.Api.PluginContext и внутри Plugin.App перекрывает его).
	/// </summary>
	public static class PluginContext
	{
		/// <summary>Контейнер плагина; задаётся при старте, null после остановки.</summary>
		public static IContainer Container { get; internal set; }

		/// <summary>Уведомления iiko Front.</summary>
		public static INotificationService Notifications => Resto.Front.Api.PluginContext.Notifications;
	}
}

using Autofac;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.Sdk.Wpf
{
	/// <summary>
	/// Регистрации WPF-части SDK: службы диалогов. Модели представлений и представления (как IViewFor&lt;T&gt;) регистрирует
	/// старт SDK по соглашениям вместе с остальными классами плагина.
	/// </summary>
	public sealed class WpfModule : Module
	{
		/// <summary>Добавляет регистрации.</summary>
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<DialogNotifyService>().As<IDialogNotifyService>().SingleInstance();
			builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
		}
	}
}

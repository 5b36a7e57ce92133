using System.Reflection;
using Autofac;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ReactiveUI;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;
using Module = Autofac.Module;

namespace Plugin.Sdk.Wpf
{
	/// <summary>
	/// Регистрации WPF-части SDK: службы диалогов, модели представлений (IRoutableViewModel) и представления (IViewFor&lt;T&gt;)
	/// из сборок плагина, наследник ResourceService; после сборки контейнера ReactiveUI ищет представления и ResourceService в нём.
	/// </summary>
	public sealed class WpfModule : Module
	{
		private readonly Assembly[] _assemblies;

		/// <summary>Создаёт модуль для сборок плагина.</summary>
		public WpfModule(params Assembly[] assemblies) => _assemblies = assemblies;

		/// <summary>Добавляет регистрации.</summary>
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<DialogNotifyService>().AsSelf().As<IDialogNotifyService>().SingleInstance();
			builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();

			builder.RegisterAssemblyTypes(_assemblies)
				.Where(t => typeof(IRoutableViewModel).IsAssignableFrom(t))
				.AsSelf();
			builder.RegisterAssemblyTypes(_assemblies)
				.AsClosedTypesOf(typeof(IViewFor<>));
			builder.RegisterAssemblyTypes(_assemblies)
				.Where(t => typeof(ResourceService).IsAssignableFrom(t))
				.As<ResourceService>()
				.SingleInstance();

			builder.RegisterBuildCallback(scope =>
			{
				// Обращение к RxApp заканчивает начальные регистрации ReactiveUI, чтобы свои легли поверх них.
				_ = RxApp.TaskpoolScheduler;
				Locator.CurrentMutable.RegisterConstant(new AutofacViewLocator(scope), typeof(IViewLocator));
				Locator.CurrentMutable.Register(() => scope.ResolveOptional<ResourceService>(), typeof(ResourceService));
			});
		}
	}
}

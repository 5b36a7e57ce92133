using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Module = Autofac.Module;

namespace Plugin.Sdk.Wpf
{
	/// <summary>
	/// Регистрации WPF-части SDK: службы диалогов, а из сборок плагина — модели представлений (IRoutableViewModel, сами собой)
	/// и представления (как IViewFor&lt;T&gt;), чтобы диалоги создавали модели с параметрами, а ReactiveUI находил представления.
	/// Типы, которые не загружаются (под Mono — всё, что наследует элементы WPF), пропускаются.
	/// </summary>
	public sealed class WpfModule : Module
	{
		private readonly Assembly[] _assemblies;

		/// <summary>Создаёт модуль для сборок плагина.</summary>
		public WpfModule(params Assembly[] assemblies) => _assemblies = assemblies;

		/// <summary>Добавляет регистрации.</summary>
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<DialogNotifyService>().As<IDialogNotifyService>().SingleInstance();
			builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();

			var types = _assemblies.SelectMany(LoadableTypes)
				.Where(t => Loads(() => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
				.ToArray();
			builder.RegisterTypes(types.Where(t => Loads(() => typeof(IRoutableViewModel).IsAssignableFrom(t))).ToArray())
				.AsSelf();
			builder.RegisterTypes(types.Where(t => Loads(() => typeof(IViewFor).IsAssignableFrom(t))).ToArray())
				.AsClosedTypesOf(typeof(IViewFor<>));
		}

		private static Type[] LoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null).ToArray();
			}
		}

		private static bool Loads(Func<bool> check)
		{
			try
			{
				return check();
			}
			catch (Exception e) when (e is TypeLoadException or FileNotFoundException)
			{
				return false;
			}
		}
	}
}

// Замена ReactiveUI.WPF: регистрации WPF, которые ReactiveUI находит сам по имени типа ReactiveUI.Wpf.Registrations в сборке ReactiveUI.Wpf.
using System;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]
[assembly: XmlnsPrefix("http://reactiveui.net", "rxui")]

namespace ReactiveUI.Wpf
{
	/// <summary>Регистрирует активацию представлений WPF, наблюдение свойств зависимостей и преобразование bool в Visibility.</summary>
	public class Registrations : IWantsToRegisterStuff
	{
		/// <summary>Добавляет службы WPF в локатор ReactiveUI.</summary>
		public void Register(Action<Func<object>, Type> registerFunction)
		{
			registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
			registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
			registerFunction(() => new BooleanToVisibilityTypeConverter(), typeof(IBindingTypeConverter));
		}
	}
}

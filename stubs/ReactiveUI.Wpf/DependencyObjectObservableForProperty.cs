// Замена ReactiveUI.WPF: наблюдение свойств зависимостей WPF для WhenAnyValue и привязок Bind/OneWayBind.
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using Expression = System.Linq.Expressions.Expression;

namespace ReactiveUI
{
	/// <summary>Превращает изменения свойства зависимости (поле {Имя}Property) в поток изменений ReactiveUI.</summary>
	public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
	{
		/// <summary>Подходит для DependencyObject, у которого есть свойство зависимости с таким именем.</summary>
		public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
		{
			if (beforeChanged || !typeof(DependencyObject).IsAssignableFrom(type))
				return 0;

			return FindProperty(type, propertyName) != null ? 4 : 0;
		}

		/// <summary>Поток изменений свойства зависимости у объекта.</summary>
		public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression,
			string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
		{
			var type = sender.GetType();
			var property = FindProperty(type, propertyName)
				?? throw new ArgumentException($"У {type.FullName} нет свойства зависимости {propertyName}.");

			return Observable.Create<IObservedChange<object, object>>(observer =>
			{
				var descriptor = DependencyPropertyDescriptor.FromProperty(property, type);
				EventHandler handler = (_, _) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
				descriptor.AddValueChanged(sender, handler);
				return Disposable.Create(() => descriptor.RemoveValueChanged(sender, handler));
			});
		}

		private static DependencyProperty FindProperty(Type type, string propertyName)
		{
			var field = type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
			return field?.GetValue(null) as DependencyProperty;
		}
	}
}

using System;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Converters
{
	/// <summary>Конвертер привязок ReactiveUI bool → Visibility: true — Visible, false — Collapsed.</summary>
	public class TrueToVisibleConverter : IBindingTypeConverter
	{
		/// <summary>Подходит для пары bool → Visibility (тип сравнивается по имени, чтобы не загружать WPF вне представлений).</summary>
		public int GetAffinityForObjects(Type fromType, Type toType) =>
			fromType == typeof(bool) && toType?.FullName == "System.Windows.Visibility" ? 2 : 0;

		/// <summary>Выполняет преобразование.</summary>
		public bool TryConvert(object from, Type toType, object conversionHint, out object result)
		{
			result = from is true ? Visibility.Visible : Visibility.Collapsed;
			return true;
		}
	}
}

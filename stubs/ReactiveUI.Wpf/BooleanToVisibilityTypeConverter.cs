// Замена ReactiveUI.WPF: преобразование bool → Visibility для привязок без своего конвертера (true — Visible, false — Collapsed).
using System;
using System.Windows;

namespace ReactiveUI
{
	/// <summary>Преобразует bool в Visibility: true — Visible, false — Collapsed.</summary>
	public class BooleanToVisibilityTypeConverter : IBindingTypeConverter
	{
		/// <summary>Подходит для пары bool → Visibility (тип сравнивается по имени, чтобы не загружать WPF вне представлений).</summary>
		public int GetAffinityForObjects(Type fromType, Type toType) =>
			fromType == typeof(bool) && toType?.FullName == "System.Windows.Visibility" ? 10 : 0;

		/// <summary>Выполняет преобразование.</summary>
		public bool TryConvert(object from, Type toType, object conversionHint, out object result)
		{
			result = from is true ? Visibility.Visible : Visibility.Collapsed;
			return true;
		}
	}
}

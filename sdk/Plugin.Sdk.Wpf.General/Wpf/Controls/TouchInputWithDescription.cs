/*
 * A text box docked beside an optional clear button, with both bound to this control's own
 * properties. Typing writes Text on every keystroke. The button empties Text. IsCleanable shows or
 * collapses the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Plugin.Sdk.Wpf.Controls
{
	/// <summary>Крупное поле ввода для сенсорного экрана с кнопкой очистки.</summary>
	public class TouchInputWithDescription : UserControl
	{
		/// <summary>Свойство зависимости для <see cref="Text"/>.</summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
			nameof(Text), typeof(string), typeof(TouchInputWithDescription),
			new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		/// <summary>Свойство зависимости для <see cref="IsCleanable"/>.</summary>
		public static readonly DependencyProperty IsCleanableProperty = DependencyProperty.Register(
			nameof(IsCleanable), typeof(bool), typeof(TouchInputWithDescription), new PropertyMetadata(false));

		/// <summary>Создаёт поле.</summary>
		public TouchInputWithDescription()
		{
			var input = new TextBox();
			// Setting Source to this binds to the control itself rather than to DataContext, so
			// the inner box works whatever data context the parent gives it. PropertyChanged
			// pushes each keystroke into Text instead of waiting for focus to leave.
			input.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
			{
				Source = this,
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});

			var clear = new Button { Content = "✕", MinWidth = 48, Margin = new Thickness(4, 0, 0, 0) };
			// Clearing goes through the Text property, so the two-way binding empties the box and
			// any outer binding on Text also receives the empty string.
			clear.Click += (_, _) => Text = string.Empty;
			// BooleanToVisibilityConverter maps false to Collapsed. With the default IsCleanable
			// of false, the button takes no space and the box fills the row.
			clear.SetBinding(VisibilityProperty, new Binding(nameof(IsCleanable))
			{
				Source = this,
				Converter = new BooleanToVisibilityConverter()
			});

			var panel = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
			// The button is added before the input because DockPanel gives its last child the
			// remaining space. The box therefore stretches while the button stays at the right
			// edge.
			DockPanel.SetDock(clear, Dock.Right);
			panel.Children.Add(clear);
			panel.Children.Add(input);
			Content = panel;
		}

		/// <summary>Введённый текст.</summary>
		public string Text
		{
			get => (string) GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		/// <summary>Показывать ли кнопку очистки.</summary>
		public bool IsCleanable
		{
			get => (bool) GetValue(IsCleanableProperty);
			set => SetValue(IsCleanableProperty, value);
		}
	}
}

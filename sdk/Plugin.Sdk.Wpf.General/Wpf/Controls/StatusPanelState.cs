namespace Plugin.Sdk.Wpf.Controls
{
	/// <summary>Оценка сообщения панели состояния (цвет фона <see cref="StatusPanel"/>).</summary>
	public enum StatusPanelState
	{
		/// <summary>Подсказка без оценки.</summary>
		Default,
		/// <summary>Действие выполнено.</summary>
		Success,
		/// <summary>Положительный итог (например, найден гость или применён промокод).</summary>
		Positive,
		/// <summary>Предупреждение.</summary>
		Warning,
		/// <summary>Ошибка.</summary>
		Error
	}
}

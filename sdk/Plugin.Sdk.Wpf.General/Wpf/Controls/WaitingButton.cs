using System.Windows.Controls;

namespace Plugin.Sdk.Wpf.Controls
{
	/// <summary>Кнопка долгой команды: пока команда ReactiveUI выполняется, её CanExecute ложно и кнопка недоступна.</summary>
	public class WaitingButton : Button
	{
	}
}

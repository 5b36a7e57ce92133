using System.Windows.Threading;

namespace Plugin.Sdk.Wpf.Interfaces
{
	/// <summary>Окно диалога, в котором показана модель: его диспетчер и закрытие.</summary>
	public interface IDialogView
	{
		/// <summary>Диспетчер потока окна.</summary>
		Dispatcher Dispatcher { get; }

		/// <summary>Закрывает окно; вызов ShowDialog, открывший его, возвращается.</summary>
		void Close();
	}
}

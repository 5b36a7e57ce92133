using System.Diagnostics;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Interfaces
{
	/// <summary>Показ моделей представлений в окнах диалогов и навигация между ними.</summary>
	public interface IDialogService
	{
		/// <summary>
		/// Открывает окно диалога с моделью <typeparamref name="TViewModel"/> из контейнера (с параметрами и параметром screen — экраном окна)
		/// и возвращается, когда окно закрыто.
		/// </summary>
		void ShowDialog<TViewModel>(ProcessAttachingType attachingType, Process process, params Parameter[] parameters)
			where TViewModel : IRoutableViewModel;

		/// <summary>Создаёт модель из контейнера с параметром screen и переходит к ней в <see cref="IScreen.Router"/>.</summary>
		TViewModel Navigate<TViewModel>(IScreen screen, params Parameter[] parameters)
			where TViewModel : IRoutableViewModel;

		/// <summary>Создаёт модель из контейнера (screen передаёт вызывающий) и переходит к ней в <paramref name="router"/>.</summary>
		TViewModel Navigate<TViewModel>(RoutingState router, params Parameter[] parameters)
			where TViewModel : IRoutableViewModel;

		/// <summary>Показывает сообщение с одной кнопкой и возвращается, когда его закрыли.</summary>
		void ShowNotification(string title, string message, string buttonText);
	}
}

using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels
{
	/// <summary>Экран окна диалога: навигация моделей внутри окна и само окно.</summary>
	public class AppRouterScreen : IScreen
	{
		/// <summary>Создаёт экран для окна <paramref name="view"/>.</summary>
		public AppRouterScreen(IDialogView view)
		{
			View = view;
			Router = new RoutingState();
		}

		/// <summary>Навигация моделей в окне.</summary>
		public RoutingState Router { get; }

		/// <summary>Окно диалога.</summary>
		public IDialogView View { get; }
	}
}

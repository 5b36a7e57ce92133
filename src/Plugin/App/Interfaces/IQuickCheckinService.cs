using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис быстрого чекина по QR-коду
	/// </summary>
	public interface IQuickCheckinService
	{
		/// <summary>
		/// Обработать код быстрого чекина и открыть окно лояльности
		/// </summary>
		bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService operationService = null, IScreen screen = null, bool tryNavigateOnly = false);
	}
}

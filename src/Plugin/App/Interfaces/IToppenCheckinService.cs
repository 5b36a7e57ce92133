using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис чекина по QR-коду Toppen
	/// </summary>
	public interface IToppenCheckinService
	{
		/// <summary>
		/// Обработать код Toppen и открыть окно лояльности
		/// </summary>
		bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService operationService = null, IScreen screen = null);
	}
}

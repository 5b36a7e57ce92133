using System;
using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.Models;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис окон и переходов плагина
	/// </summary>
	public interface IViewService
	{
		/// <summary>
		/// Показать окно лояльности или перейти к нему
		/// </summary>
		void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions options = default);

		/// <summary>
		/// Показать окно анонимного промокода или перейти к нему
		/// </summary>
		void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions = default);

		/// <summary>
		/// Перейти к выбору модификаторов блюда
		/// </summary>
		IRoutableViewModel NavigateToModifyChangeDialog(IScreen screen, AddProductItem productItem, IReadOnlyList<IGroupModifier> modifiers);

		/// <summary>
		/// Окно правки промокодов заказа
		/// </summary>
		List<PromocodeModel> ShowPromocodesEditDialog(IViewManager viewManager, IOrder order, string phone = null);

		/// <summary>
		/// Окно правки тегов гостя
		/// </summary>
		List<TagModel> ShowTagsEditDialog(IViewManager viewManager, string phone, string card);

		/// <summary>
		/// Перейти к выбору действия
		/// </summary>
		IRoutableViewModel NavigateToActionChoiceDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError = null);

		/// <summary>
		/// Окно выбора действия
		/// </summary>
		void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order);

		/// <summary>
		/// Окно лояльности
		/// </summary>
		void ShowLoyaltyDialog(IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default);

		/// <summary>
		/// Перейти к чекину гостя
		/// </summary>
		IRoutableViewModel NavigateToGuestCheckin(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);

		/// <summary>
		/// Перейти к окну лояльности
		/// </summary>
		IRoutableViewModel NavigateToLoyalty(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default);

		/// <summary>
		/// Перейти к заполнению анкеты гостя
		/// </summary>
		IRoutableViewModel NavigateToSecondaryUserEditor(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order);

		/// <summary>
		/// Окно настроек SailPlay
		/// </summary>
		void ShowSailPlayConfigurator(IViewManager viewManager);

		/// <summary>
		/// Перейти к регистрации гостя
		/// </summary>
		IRoutableViewModel NavigateToRegistrationDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);

		/// <summary>
		/// Перейти к выдаче новой карты
		/// </summary>
		IRoutableViewModel NavigateToNewCardDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);

		/// <summary>
		/// Перейти к анонимному промокоду
		/// </summary>
		IRoutableViewModel NavigateToAnonymousPromocode(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default);

		/// <summary>
		/// Перейти к истории баллов
		/// </summary>
		IRoutableViewModel NavigateToPointsHistory(RoutingState state, IScreen screen, IOrder order);

		/// <summary>
		/// Перейти к истории заказов
		/// </summary>
		IRoutableViewModel NavigateToOrdersHistory(RoutingState state, IScreen screen, IOrder order);

		/// <summary>
		/// Перейти к привилегиям гостя
		/// </summary>
		IRoutableViewModel NavigateToUserPrivilege(RoutingState state, IScreen screen, IOrder order);

		/// <summary>
		/// Перейти к предложениям гостю
		/// </summary>
		IRoutableViewModel NavigateToOffers(RoutingState state, IScreen screen, IOperationService operationService, IOrder order);
	}
}

/*
 * Opens the plugin's WPF views for loyalty, promocodes, tags, guest check-in, user editing,
 * history and offers by handing each view model type to the injected dialog service. There are two
 * routes. Navigate puts a view model onto an existing ReactiveUI screen or routing state and
 * returns it. ShowDialog opens it in its own window attached to the current process. Every
 * argument travels as an Autofac NamedParameter, so each name string has to match a constructor
 * parameter name of the target view model. Results and errors come back from windows through
 * callbacks that write into captured locals, which are read once ShowDialog returns.
 */
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Plugin.App.Services
{
    /// <summary>
    /// Keeps no state besides the dialog service, so each method depends only on its own arguments.
    /// </summary>
    public class ViewService : IViewService
    {
        /// <summary>
        /// Every method forwards to this field; it is set once in the constructor and is not
        /// null-checked.
        /// </summary>
        private readonly IDialogService _dialogService;

        public ViewService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions = default)
        {
            // A null screen means there is no host to navigate in, so the loyalty view opens as a
            // window instead. Otherwise it is routed into the screen, and the returned view model
            // is discarded.
            if (screen == null)
            {
                ShowLoyaltyDialog(viewManager, operationService, order, windowOptions);
                return;
            }
            NavigateToLoyalty(screen, viewManager, operationService, order, windowOptions);
        }

        public void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions = default)
        {
            // Makes the same choice as the loyalty entry point: with a null screen the anonymous
            // promocode view opens as a window, and with any other screen it is navigated to. In
            // both cases windowOptions only reaches the view model.
            if (screen == null)
            {
                ShowAnonymousPromocode(viewManager, operationService, order, windowOptions);
                return;
            }
            NavigateToAnonymousPromocode(screen, viewManager, operationService, order, windowOptions);
        }

        public IRoutableViewModel NavigateToModifyChangeDialog(IScreen screen, AddProductItem productItem, IReadOnlyList<IGroupModifier> modifiers)
        {
            // The keys "productItem" and "modifiers" must equal ModifyChangeViewModel's
            // constructor parameter names, or Autofac cannot bind them.
            return _dialogService.Navigate<ModifyChangeViewModel>(screen, new NamedParameter("productItem", productItem), new NamedParameter("modifiers", modifiers));
        }

        public List<Wpf.Models.PromocodeModel> ShowPromocodesEditDialog(IViewManager viewManager, IOrder order, string phone = null)
        {
            // Stays null unless the dialog calls onApply, so the caller gets null when the editor
            // closes without applying. If onApply runs more than once, the last list wins.
            List<Wpf.Models.PromocodeModel> applied = null;
            Action<List<Wpf.Models.PromocodeModel>> onApply = (apply) => 
            {
                applied = apply;
            };

            _dialogService.ShowDialog<PromocodeEditViewModel>(
                        ProcessAttachingType.ToCurrentProcess, null,
                        new NamedParameter("viewManager", viewManager),
                        new NamedParameter("order", order),
                        new NamedParameter("phone", phone),
                        new NamedParameter("onApply", onApply));

            // Read only after ShowDialog returns, so the result holds whatever onApply stored up
            // to that point.
            return applied;
        }

        public List<TagModel> ShowTagsEditDialog(IViewManager viewManager, string phone, string card)
        {
            // Works like the promocode editor: this stays null unless TagsEditViewModel invokes
            // onApply, and the last list passed is the one returned.
            List<TagModel> applied = null;
            Action<List<TagModel>> onApply = (apply) =>
            {
                applied = apply;
            };

            _dialogService.ShowDialog<TagsEditViewModel>(
                        ProcessAttachingType.ToCurrentProcess, null,
                        new NamedParameter("viewManager", viewManager),
                        new NamedParameter("phone", phone),
                        new NamedParameter("card", card),
                        new NamedParameter("onApply", onApply));

            return applied;
        }

        public IRoutableViewModel NavigateToActionChoiceDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError = null)
        {
            // A missing handler is replaced by a no-op so the view model can always invoke onError
            // without a null check. Errors reported from the routed view are then dropped.
            if (onError is null)
            {
                onError = _ => { };
            }

            return _dialogService.Navigate<ActionChoiceViewModel>
                (
                    screen,
                    new NamedParameter("viewManager", viewManager),
                    new NamedParameter("operationService", operationService),
                    new NamedParameter("order", order),
                    new NamedParameter("onError", onError)
                );
        }

        public void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            // Holds the error the window reports through onError. If the handler fires several
            // times, only the last exception is kept.
            Exception exeptionOnError = null;
            Action<Exception> onError = (ex) => 
            {
                exeptionOnError = ex;
            };

            _dialogService.ShowDialog<ActionChoiceViewModel>
                (
                   ProcessAttachingType.ToCurrentProcess, null,
                   new NamedParameter("viewManager", viewManager),
                   new NamedParameter("operationService", operationService),
                   new NamedParameter("order", order),
                   new NamedParameter("onError", onError)
                );

            // если в модальном окне обработка быстрой регистрации закончилась ошибкой
            // пробрасываем ее дальше
            if (exeptionOnError != null)
            {
                throw exeptionOnError;
            }
        }

        /// <summary>
        /// When omitted, windowOptions arrives as default(WindowOptions). The dialog service itself
        /// gets null as its second argument, and the options reach LoyaltyViewModel only as a named
        /// parameter.
        /// </summary>
        public void ShowLoyaltyDialog(IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default)
        {
            _dialogService.ShowDialog<LoyaltyViewModel>
                (
                    ProcessAttachingType.ToCurrentProcess, null,
                    new NamedParameter("viewManager", viewManager),
                    new NamedParameter("operationService", operationService),
                    new NamedParameter("order", order),
                    new NamedParameter("windowOptions", windowOptions)
                );
        }

        /// <summary>
        /// Unlike NavigateToActionChoiceDialog, this passes onError on unchanged, so a null handler
        /// reaches GuestCheckinViewModel as null.
        /// </summary>
        public IRoutableViewModel NavigateToGuestCheckin(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError)
        {
            return _dialogService.Navigate<GuestCheckinViewModel>
                (
                    screen,
                    new NamedParameter("viewManager", viewManager),
                    new NamedParameter("operationService", operationService),
                    new NamedParameter("order", order),
                    new NamedParameter("onError", onError)
                );
        }

        /// <summary>
        /// Used by ShowOrNavigateToLoyalty when a screen exists. It passes the same four named
        /// parameters as ShowLoyaltyDialog, so one view model serves both the windowed and the
        /// routed form.
        /// </summary>
        public IRoutableViewModel NavigateToLoyalty(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default)
        {
            return _dialogService.Navigate<LoyaltyViewModel>
                 (
                     screen,
                     new NamedParameter("viewManager", viewManager),
                     new NamedParameter("operationService", operationService),
                     new NamedParameter("order", order),
                     new NamedParameter("windowOptions", windowOptions)
                 );
        }

        /// <summary>
        /// Passes neither onError nor windowOptions; the editor receives only the view manager,
        /// operation service and order.
        /// </summary>
        public IRoutableViewModel NavigateToSecondaryUserEditor(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            return _dialogService.Navigate<SecondaryUserEditorViewModel>
                (
                    screen,
                    new NamedParameter("viewManager", viewManager),
                    new NamedParameter("operationService", operationService),
                    new NamedParameter("order", order)
                );
        }

        /// <summary>
        /// Only the view manager is passed; no order or operation service is involved in opening
        /// the configurator.
        /// </summary>
        public void ShowSailPlayConfigurator(IViewManager viewManager)
        {
            _dialogService.ShowDialog<SailPlayConfiguratorViewModel>
                (
                    ProcessAttachingType.ToCurrentProcess, null,
                    new NamedParameter("viewManager", viewManager)
                );
        }

        public IRoutableViewModel NavigateToRegistrationDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError)
        {
            // Registration and NewCard share PrimaryUserEditorViewModel. The editorMode value is
            // the only difference between this method and NavigateToNewCardDialog.
            var editorMode = Enums.PrimaryUserEditorMode.Registration;

            return _dialogService.Navigate<PrimaryUserEditorViewModel>
                (
                    screen,
                    new NamedParameter("editorMode", editorMode),
                    new NamedParameter("viewManager", viewManager),
                    new NamedParameter("operationService", operationService),
                    new NamedParameter("order", order),
                    new NamedParameter("onError", onError)
                );
        }

        public IRoutableViewModel NavigateToNewCardDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError)
        {
            // Same view model and parameters as the registration route, switched into new-card
            // mode.
            var editorMode = Enums.PrimaryUserEditorMode.NewCard;

            return _dialogService.Navigate<PrimaryUserEditorViewModel>
                (
                    screen,
                    new NamedParameter("editorMode", editorMode),
                    new NamedParameter("viewManager", viewManager),
                    new NamedParameter("operationService", operationService),
                    new NamedParameter("order", order),
                    new NamedParameter("onError", onError)
                );
        }

        /// <summary>
        /// Windowed counterpart of NavigateToAnonymousPromocode, chosen by
        /// ShowOrNavigateToAnonymousPromocode when no screen is given.
        /// </summary>
        public void ShowAnonymousPromocode(IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default)
        {
            _dialogService.ShowDialog<AnonymousPromocodeViewModel>
                    (
                        ProcessAttachingType.ToCurrentProcess, null,
                        new NamedParameter("viewManager", viewManager),
                        new NamedParameter("operationService", operationService),
                        new NamedParameter("order", order),
                        new NamedParameter("windowOptions", windowOptions)
                    );
        }

        public IRoutableViewModel NavigateToAnonymousPromocode(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default)
        {
            return _dialogService.Navigate<AnonymousPromocodeViewModel>
                    (
                        screen,
                        new NamedParameter("viewManager", viewManager),
                        new NamedParameter("operationService", operationService),
                        new NamedParameter("order", order),
                        new NamedParameter("windowOptions", windowOptions)
                    );
        }


        /// <summary>
        /// Navigates on the given RoutingState rather than on a screen. The screen is only handed
        /// to PointsHistoryViewModel as a named parameter.
        /// </summary>
        public IRoutableViewModel NavigateToPointsHistory(RoutingState state, IScreen screen, IOrder order)
        {
            return _dialogService.Navigate<PointsHistoryViewModel>(state,
                    new NamedParameter("screen", screen), new NamedParameter("order", order));
        }

        /// <summary>
        /// Follows the same pattern as the points history: the routing state receives the view, and
        /// the screen and order go to OrdersHistoryViewModel's constructor.
        /// </summary>
        public IRoutableViewModel NavigateToOrdersHistory(RoutingState state, IScreen screen, IOrder order)
        {
            return _dialogService.Navigate<OrdersHistoryViewModel>(state,
                    new NamedParameter("screen", screen), new NamedParameter("order", order));
        }

        /// <summary>
        /// Follows the same pattern, with UserPrivilegeViewModel as the target.
        /// </summary>
        public IRoutableViewModel NavigateToUserPrivilege(RoutingState state, IScreen screen, IOrder order)
        {
            return _dialogService.Navigate<UserPrivilegeViewModel>(state,
                    new NamedParameter("screen", screen), new NamedParameter("order", order));
        }

        /// <summary>
        /// Follows the history pattern with the operation service added. The order of the
        /// NamedParameter arguments does not matter, because Autofac matches them by name.
        /// </summary>
        public IRoutableViewModel NavigateToOffers(RoutingState state, IScreen screen, IOperationService operationService, IOrder order)
        {
            return _dialogService.Navigate<OffersViewModel>(state,
                    new NamedParameter("screen", screen),
                    new NamedParameter("order", order),
                    new NamedParameter("operationService", operationService)
                );
        }


    }
}

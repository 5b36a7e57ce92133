/*
 * Adds the tile's product to the current order when AddProductCommand runs. The command starts a
 * background task that marshals AddProductToOrder onto the dispatcher of the screen's view, so the
 * order edits run on that UI thread. AddProductToOrder does one of two things. If the product has
 * group modifiers, it opens the modifier dialog; otherwise it adds one unit through an edit
 * session and submits it. The outcome is reported as a front message, and errors from the command
 * are observed by an empty handler.
 */
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.Exceptions;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;

namespace Plugin.App.Wpf.Controls
{
    public class AddProductButtonViewModel : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable _disposables;
        private readonly AddProductButton _view;

        public AddProductButtonViewModel(AddProductButton view)
        {
	        _view = view;
	        
	        AddProductCommand = ReactiveCommand.CreateFromObservable(() => AddProduct());
	        
	        _disposables = new CompositeDisposable();
	        
	        // Subscribing to ThrownExceptions keeps command errors from reaching ReactiveUI's
	        // default handler; the subscription is released in Dispose.
	        _disposables.Add(AddProductCommand.ThrownExceptions
		        .Subscribe(ex =>
		        {
		        }));
        }
        
        [Reactive]
        public AddProductItem Product { get; set; }
        
        public ReactiveCommand<Unit, Unit> AddProductCommand { get; }

        private IObservable<Unit> AddProduct()
        {
	        // If Product.Screen is not an AppRouterScreen, nothing is invoked and the command
	        // completes without adding anything.
	        return Observable.StartAsync(() => Task.Factory.StartNew(() =>
	        {
		        (Product.Screen as AppRouterScreen)?.View.Dispatcher.Invoke(AddProductToOrder);
	        }), RxApp.MainThreadScheduler);
        }

        public void Dispose() => _disposables?.Dispose();

        private void AddProductToOrder()
        {
	        try
	        {
		        // A missing order or operation service ends the call quietly, with no error
		        // message shown.
		        if (Product.Order == null)
			        return;
		        
		        if (Product.OperationService == null)
			        return;

		        var product = Product.OperationService.GetProductById(Product.Id);
		        // The new item goes to the order's first guest; null is passed when the order has
		        // no guests.
		        var orderGuestItem = Product.Order.Guests.AsEnumerable().FirstOrDefault();
		        var modifiers = Product.OperationService.GetGroupModifiers(product, null);
		        
		        // With modifiers, nothing is added here; the dialog receives the screen, the item
		        // and the modifier groups instead.
		        if (modifiers.Any())
		        {
			        Product.ViewService.NavigateToModifyChangeDialog(Product.Screen, Product, modifiers);
			        return;
		        }
		        
		        var session = Product.OperationService.CreateEditSession();
		        var order = Product.OperationService.GetOrderById(Product.Order.Id);
		        session.AddOrderProductItem(1, product, order, orderGuestItem, null);
		        
		        // Changes take effect only when the session is submitted with the item's
		        // credentials; the notification shows only if submit did not throw.
		        Product.OperationService.SubmitChanges(session, Product.Credentials);
		        
		        Product.OperationService.AddNotificationMessage($"Блюдо '{product?.Name}' было добавлено.");
	        }
	        catch (EntityNotFoundException)
	        {
		        Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
	        }
	        catch (ConstraintViolationException)
	        {
		        Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
	        }
	        catch (Exception)
	        {
		        Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
	        }
        }
    }
}

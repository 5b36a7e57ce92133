/*
 * Builds one new product line in an order, then walks the user through the product's modifier
 * groups one at a time, picking an amount for each modifier before everything is written in a
 * single edit session. The constructor opens the session, adds the product and loads the first
 * group through SetValue. The add and remove handlers change the amounts in ModifyItems and keep
 * AddedModifyCount equal to their sum, and that total enables or disables the three commands
 * against the group's minimum and maximum. AddModifyToOrder writes the current group's picks into
 * the session, then either loads the next group or submits and navigates back.
 */
using DynamicData.Binding;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels
{
    public class ModifyChangeViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Index in _modifiers of the group being edited; only AddModifyToOrder changes it, and
        /// only forward.
        /// </summary>
        private int _indexModifyGroup = 0;

        private readonly AddProductItem _productItem;
        private readonly ILogger _logger;
        private readonly ICredentials _credentials;

        public string UrlPathSegment => "ModifyChangeViewModel";

        public IScreen HostScreen { get; }

        private readonly IReadOnlyList<IGroupModifier> _modifiers;
        private readonly IEditSession _editSession;

        private readonly INewOrderProductItemStub _newPosition;

        /// <summary>
        /// Null when the host screen is not an AppRouterScreen; the add and remove handlers run
        /// only through Dispatcher?.Invoke, so they then do nothing.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public ReactiveCommand<Unit, Unit> BackNavigateCommand { get; }

        public ReactiveCommand<Unit, Unit> AddModifyToOrderCommand { get; }

        public ReactiveCommand<ModifyItem, Unit> AddedModifyCommand { get; }

        public ReactiveCommand<ModifyItem, Unit> RemoveModifyCommand { get; }

        [Reactive]
        public ObservableCollection<ModifyItem> ModifyItems { get; set; }

        [Reactive]
        public int MinModifyCount { get; set; }
        [Reactive]
        public int MaxModifyCount { get; set; }

        [Reactive]
        public int AddedModifyCount { get; set; }

        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public ModifyChangeViewModel(IScreen screen, 
            AddProductItem productItem,
            IReadOnlyList<IGroupModifier> modifiers,ICredentials credentials,
            ILogger logger)
        {
            // One session collects the product line and every group's modifiers; none of it
            // reaches the order until SubmitChanges after the last group.
            _editSession = productItem.OperationService.CreateEditSession();
            _modifiers = modifiers;
            _productItem = productItem;
            _credentials = credentials;
            _logger = logger;
            HostScreen = screen;

            // Index 0 is read here, so the modifier list must hold at least one group.
            SetValue(_modifiers[_indexModifyGroup]);

            // Adds one unit of the product for the order's last guest, so the order must have at
            // least one guest; the returned stub is the parent of every modifier added later.
            _newPosition = _editSession.AddOrderProductItem(
                amount: decimal.One,
                product: _productItem.OperationService.GetProductById(_productItem.Id),
                order: _productItem.OperationService.GetOrderById(_productItem.Order.Id),
                orderGuest: _productItem.Order.Guests.Last(),
                productSize: null);

            BackNavigateCommand = ReactiveCommand.Create(() =>
            {
                HostScreen.Router.NavigateBack.Execute();
            }).DisposeWith(_disposable);

            // Enabled only while the total is at least the group minimum; with MinimumAmount 1 and
            // nothing picked, the button stays off.
            AddModifyToOrderCommand = ReactiveCommand.Create(AddModifyToOrder, this.WhenAnyValue(x => x.AddedModifyCount, x => x.MinModifyCount, (count, min) => count >= min)).DisposeWith(_disposable);

            // Enabled while the total is below the group maximum; with MaximumAmount 3 and a total
            // of 3, nothing more can be added in this group.
            AddedModifyCommand = ReactiveCommand.Create<ModifyItem>(AddedModify, this.WhenAnyValue(x => x.AddedModifyCount, x => x.MaxModifyCount, (count, max) => count < max)).DisposeWith(_disposable);

            RemoveModifyCommand = ReactiveCommand.Create<ModifyItem>(RemoveModify, this.WhenAnyValue(x => x.AddedModifyCount, (count) => count > 0)).DisposeWith(_disposable);
        }


        /// <summary>
        /// Lowers one item's amount by one on the UI thread; the Amount &gt; 0 check stops a single
        /// item going negative while other items keep the command enabled.
        /// </summary>
        private void RemoveModify(ModifyItem modifyItem)
        {
            Dispatcher?.Invoke(() =>
            {
                if (modifyItem.Amount > 0)
                {
                    // The passed item is looked up again by Id in the current list, which must
                    // contain it.
                    var item = ModifyItems.FirstOrDefault(q=>q.Id.Equals(modifyItem.Id));

                    item.Amount = --item.Amount;

                    item.IsFullAmount = item.Amount.Equals(modifyItem.MaxAmount);

                    // Replacing the collection raises the ModifyItems change notification, so the
                    // view refreshes after an amount changed in place.
                    ModifyItems = new ObservableCollection<ModifyItem>(ModifyItems);

                    // The total is recomputed from every item rather than adjusted by one, and the
                    // new value re-evaluates all three commands.
                    AddedModifyCount = ModifyItems.Sum(s => s.Amount);
                }
            });
        }

        /// <summary>
        /// Raises one item's amount by one unless it has reached its own maximum; with MaxAmount 2
        /// the amount goes 0, 1, 2, then IsFullAmount is true and further adds for that item are
        /// ignored.
        /// </summary>
        private void AddedModify(ModifyItem modifyItem)
        {
            Dispatcher?.Invoke(() =>
            {
                if (!modifyItem.IsFullAmount)
                {
                    var item = ModifyItems.FirstOrDefault(q => q.Id.Equals(modifyItem.Id));

                    item.Amount = ++item.Amount;

                    item.IsFullAmount = item.Amount.Equals(modifyItem.MaxAmount);

                    ModifyItems = new ObservableCollection<ModifyItem>(ModifyItems);

                    AddedModifyCount = ModifyItems.Sum(s => s.Amount);
                }
            });
        }

        private void SetValue(IGroupModifier groupModifier)
        {
            // The total starts from the default amounts, so a group whose defaults already meet
            // the minimum can be confirmed at once.
            AddedModifyCount = groupModifier.Items.Sum(s => s.DefaultAmount);

            MaxModifyCount = groupModifier.MaximumAmount;

            MinModifyCount = groupModifier.MinimumAmount;

            ModifyItems = new ObservableCollectionExtended<ModifyItem>(groupModifier.Items.Select(s => new ModifyItem()
            {
                Id = s.Product.Id,
                Name = s.Product.Name,
                Amount = s.DefaultAmount,
                MaxAmount = s.MaximumAmount
            }));
        }

        /// <summary>
        /// Exceptions are logged and swallowed; modifiers added to the session before the failure
        /// stay in it.
        /// </summary>
        private void AddModifyToOrder()
        {
            try
            {
                var modifyGroup = _modifiers[_indexModifyGroup];

                var order = _productItem.OperationService.GetOrderById(_productItem.Order.Id);

                // Items left at zero are skipped, so only picked modifiers become order lines,
                // each with its picked amount.
                foreach (var modifyItem in ModifyItems.Where(q => q.Amount > 0))
                {
                    _editSession.AddOrderModifierItem(
                        amount: modifyItem.Amount,
                        product: _productItem.OperationService.GetProductById(modifyItem.Id),
                        groupModifier: modifyGroup.ProductGroup,
                        order: order,
                        orderProductItem: _newPosition);
                }

                // Comparing the current group with the last one decides between loading the next
                // group and finishing.
                if (!_modifiers.Last().Equals(modifyGroup))
                {
                    _indexModifyGroup++;

                    SetValue(_modifiers[_indexModifyGroup]);
                }
                else
                {
                    // Commits the product line and every group's modifiers at once with the stored
                    // credentials, then returns to the previous screen.
                    _productItem.OperationService.SubmitChanges(_editSession, _credentials);

                    BackNavigateCommand.Execute().RunAsync();
                }
            }
            catch (Exception e)
            {
                _logger?.Error(e, e?.Message);
            }
        }
    }
}

/*
 * Builds an extra block of receipt markup that is printed after a cheque, holding the loyalty
 * calculation's text blocks, gifted positions, discount lines and the guest's bonus balance. On
 * each BeforeDoCheckAction it loads the order, asks the loyalty service for a calculation, reads
 * spent points and the order discount, and appends XML elements in a fixed order to one "left"
 * root that is returned as the AfterCheque document. The config and loyalty service are read at
 * construction and replaced by a throttled subscription to remote configuration changes. Each
 * printed section sits in its own try/catch, so a failure in one section is logged and the
 * sections after it are still added. Timing helpers wrap the slow calls and log a warning when a
 * step takes longer than two seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Devices;
using System.Xml.Linq;
using Plugin.App.Models.Configs;
using Resto.Front.Api.UI;
using Clients.SailPlay.Enums;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Enums;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Serilog;


namespace Plugin.App.Processors
{
    /// <summary>
    /// Плагин печати чека
    /// </summary>
    [Precreation]
    public sealed class ChequeTaskProcessor: MarshalByRefObject, IChequeTaskProcessor
    {
        /// <summary>
        /// Holds the configuration change subscription; Dispose releases it, after which config
        /// updates are no longer applied.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly ILogger _logger;

        private readonly IOperationService _operationService;

        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly IAssortmentService _assortmentService;
        private readonly IOrderSplitService _orderSplitService;
        private readonly Sdk.Services.RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Not readonly because the Changed subscription replaces both this and the loyalty
        /// service; BeforeDoCheckAction reads the current values on every call.
        /// </summary>
        private SailPlayPluginConfig _config;
        private ILoyaltySailPlayService _loyaltyService;

        /// <inheritdoc />
        /// <summary>
        /// Конструтор
        /// </summary>
        public ChequeTaskProcessor(Autofac.ILifetimeScope lifetimeScope)
        {
            // Every dependency is resolved once from the scope; the scope itself is captured by
            // the subscription lambda below so the loyalty service can be resolved again later.
            _logger = lifetimeScope.Resolve<ILogger>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _orderPaymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _assortmentService = lifetimeScope.Resolve<IAssortmentService>();
            _loyaltyService = lifetimeScope.Resolve<ILoyaltySailPlayService>();
            _externalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            _orderSplitService = lifetimeScope.Resolve<IOrderSplitService>();
            _configurationService = lifetimeScope.Resolve<Sdk.Services.RemoteConfigurationService<SailPlayPluginConfig>>();
            // The current config is read synchronously so BeforeDoCheckAction has a value before
            // any change notification arrives.
            _config = _configurationService.Get();

            // Null configs are dropped, and Throttle applies a change only after one quiet second;
            // for example, three changes pushed within half a second apply only the third, one
            // second after it.
            _configurationService
                .Changed
                .WhereNotNull()
                .Throttle(1.Seconds())
                .Subscribe(item =>
                {
                    _config = item;
                    // The loyalty service is resolved again on every applied change, so
                    // calculations after that use whatever instance the scope returns at that
                    // moment.
                    _loyaltyService = lifetimeScope.Resolve<ILoyaltySailPlayService>();
                })
                .DisposeWith(_disposable);
        }

        /// <inheritdoc />
        /// <summary>
        /// Это главный процессор или нет
        /// </summary>
        public bool IsPrimary => false;

        /// <inheritdoc />
        /// <summary>
        /// Бессрочное время жизни удалённого объекта
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Returning null gives this MarshalByRefObject an infinite remoting lease, so the
            // proxy held by the host does not expire while the plugin is loaded.
            return null;
        }


        /// <inheritdoc />
        /// <summary>
        /// Перед выполнением действия
        /// </summary>
        /// <param name="chequeTask">Задание на печать чека</param>
        /// <param name="device">Информация о ККМ</param>
        /// <param name="chequeExtensions"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public BeforeDoCheckActionResult BeforeDoCheckAction(
            ChequeTask chequeTask,
            ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions,
            IViewManager viewManager)
        {
            // An empty result leaves the cheque without an extra block; both the plugin switch and
            // the print-information switch must allow printing before any order work starts.
            if (_config.PluginDisabled)
                return new BeforeDoCheckActionResult();

            if (!_config.PrintAdditionalInformation)
                return new BeforeDoCheckActionResult();

            // Measures the whole method; the elapsed time is logged on both the success path and
            // the outer catch.
            var timer = new Stopwatch();
            timer.Start();

            try
            {
                // The "number/id" prefix tags every slow-step warning written by the timing
                // helpers.
                var orderInfo = $"{chequeTask.OrderNumber}/{chequeTask.OrderId}";
                _logger.Information("[{orderInfo}] - {MethodName} {@Device}", orderInfo, nameof(BeforeDoCheckAction), device);

                if (chequeTask?.OrderId == null)
                    return null;

                // If the order is not one the config says to use, an empty result is returned and
                // nothing is printed.
                var order = ExecuteMethodWithStopwatch(orderInfo,"Get current order",() =>  _operationService.GetOrderById(chequeTask.OrderId));

                if (!order.IsUseOrder(_config))
                {
                    _logger.Information("Unable to add SailPlay print block – the printing operation was skipped.");
                    return new BeforeDoCheckActionResult();
                }


                // Root element that every section appends to, in this order: order text blocks,
                // gifts, discount lines, bonus balance.
                var afterCheque = new XElement("left");

                // Without a successful calculation the method returns before any section is built,
                // so none of the block is printed.
                var calc = ExecuteMethodWithStopwatch(orderInfo,
                    "Get CalcData", () => _loyaltyService.GetCalc(order));

                if (calc == null || calc.Status != ResponceStatus.Ok)  
                    return null;

                // Spent points and the promotional discount are read separately because the
                // discount section prints each one and then their sum.
                var points = ExecuteMethodWithStopwatch(orderInfo, "Get points",
                    () => _orderPaymentService.GetPointsCount(order));

                var discount = ExecuteMethodWithStopwatch(orderInfo, "Get discount",
                    () => _orderDiscountService.GetOrderDiscount(order));

                // A failure here is logged and the partly added elements stay in the markup; the
                // gift section still runs.
                try
                {
                    ExecuteMethodWithStopwatch(orderInfo,"Add about order to cheque",() =>
                    {
                        // A separator and header are added only when there is at least one text
                        // block.
                        if (calc.Cart.TextBlocks.Any())
                        {
                            afterCheque.Add(new XElement("line"));
                            afterCheque.Add(new XElement("left", "Подробнее о заказе:"));
                            calc.Cart.TextBlocks
                                .Select((text, index) => new {text, index})
                                .ToList()
                                .ForEach(item =>
                                {
                                    var text = item.text.Value;
                                    afterCheque.Add(new XElement("left", text));

                                    // index + 1 equals Count only for the last block, so "np" goes
                                    // between blocks but not after the last; three blocks give
                                    // text, np, text, np, text.
                                    if (calc.Cart.TextBlocks.Count != item.index + 1)
                                        afterCheque.Add(new XElement("np"));
                                });
                        }
                    });
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, exception.Message);
                }
                
                try
                {
                    // A gift is a position whose price is fully covered by points and discount,
                    // for example Price 100, DiscountPoints 30, Discount 70 gives 0; zero-price
                    // positions are excluded. Where is lazy, so this timing covers only building
                    // the query, and the filtering runs at Any and again at ToList.
                    var positions = ExecuteMethodWithStopwatch(orderInfo, "Get positions",
                        () => calc.Cart.Positions.Where(item => item.Price - item.DiscountPoints - item.Discount == 0 && item.Price != 0));
                if (positions.Any())
                    ExecuteMethodWithStopwatch(orderInfo,"Add gifts to cheque",
                        () =>
                        {
                            afterCheque.Add(new XElement("line"));
                            afterCheque.Add(new XElement("left", "Подарки:"));
                            positions
                                .ToList()
                                .ForEach(item =>
                                {
                                    // The name from the local assortment is preferred, falling
                                    // back to the product name carried in the calculation when the
                                    // lookup returns null.
                                    var product = _assortmentService.GetProductByIdentifier(item.Product.Sku);

                                    afterCheque.Add(new XElement("left", " " + (product?.Name ?? item.Product.Name)));
                                });
                        });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                }
                
                try
                {
                    // The section appears only when the sum is positive, and each of its two lines
                    // only when its own part is positive; discount 50.5 with points 20 prints
                    // "-20", "-50.50" and a total of "-70.50".
                    var totalDiscount = discount + points;
                    if (totalDiscount > 0)
                    {
                        afterCheque.Add(new XElement("line"));

                        if (points > 0)
                            afterCheque.Add(new XElement("pair",
                                new XAttribute("left", "Списано бонусов:"),
                                new XAttribute("right", $"-{points}")));

                        if (discount > 0)
                            ExecuteMethodWithStopwatch(orderInfo, "Add discount to cheque", () =>
                            {
                                afterCheque.Add(new XElement("pair",
                                    new XAttribute("left", "Скидка по акциям:"),
                                    new XAttribute("right", $"-{discount:0.00}")));

                                // Stays null for an order without a parent, so every position with
                                // a discount is listed.
                                IEnumerable<Clients.SailPlay.Models.Product> orderProducts = null;

                                //если это сплит чек, то нам нужно отфильтровать позиции в чеке, попавших с другого чека
                                if (order.GetParentId(_externalDataService) != null)
                                    orderProducts = order.Items.GetProducts(_sailPlayBasketService.GetSendingSettings());

                                calc.Cart.Positions
                                    .Where(item => item.Discount > 0)
                                    .ToList()
                                    .ForEach(item =>
                                    {
                                        if (orderProducts != null && !orderProducts.Any(x => x.Sku.Equals(item.Product.Sku)))
                                        {
                                            //пропускаем позиции которых нет в составе заказа
                                            return;
                                        }

                                        // If the name lookup throws, the error is logged, the name
                                        // stays empty and the discount line is still printed.
                                        var sum = item.Discount;
                                        var name = "";
                                        try
                                        {
                                            name = _assortmentService
                                                .GetProductByIdentifier(item.Product.Sku)?.Name ?? item.Product.Name;
                                        }
                                        catch (Exception e)
                                        {
                                            _logger.Error(e, e.Message);
                                        }

                                        afterCheque.Add(new XElement("pair",
                                            new XAttribute("left", $" {name}"),
                                            new XAttribute("right", $"-{sum:0.00}")));
                                    });
                            });

                        // The total line is added after the per-position lines, even when the
                        // discount part added none of them.
                        afterCheque.Add(new XElement("line"));
                        afterCheque.Add(new XElement("pair",
                            new XAttribute("left", "Итого скидка:"),
                            new XAttribute("right", $"-{totalDiscount:0.00}")));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                }

                try
                {
                    // The balance section is printed only for a successful user response; the
                    // presence of a parent id chooses the split layout over the regular one.
                    var user = ExecuteMethodWithStopwatch(orderInfo,"Get UserData",() => _orderUserService.GetUserData(order));

                    if (user != null && user.Status == ResponceStatus.Ok)
                    {
                        var parentId = order.GetParentId(_externalDataService);

                        if (parentId != null)
                        {
                            ExecuteMethodWithStopwatch(orderInfo,"Add User data to split cheque",
                                () => AddUserDataToSplitCheque(in afterCheque, in user, in calc, order));
                        }
                        else
                        {
                            ExecuteMethodWithStopwatch(orderInfo, "Add User data to cheque",
                                () => AddUserDataToCheque(in afterCheque, in user, in calc));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                }

                // On this path the timer is stopped before logging; in the outer catch the elapsed
                // time is read while it is still running.
                timer.Stop();

                _logger.Information("[{OrderNum}:{OrderId}] - {MethodName} executing time method: {Elapsed}",
                    chequeTask.OrderNumber,
                    chequeTask.OrderId,
                    nameof(BeforeDoCheckAction),
                    timer.Elapsed);

                // The whole block goes out as one print document in AfterCheque, printed after the
                // cheque itself.
                return new BeforeDoCheckActionResult
                {
                    AfterCheque = new List<Resto.Front.Api.Data.Print.Document>
                    {
                        new Resto.Front.Api.Data.Print.Document {Markup = afterCheque}
                    },
                };
            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-section catches, such as the order lookup,
                // calculation, points or discount calls; the cheque then prints without any extra
                // block.
                _logger.Error(ex, ex.Message);
                _logger.Information("[{OrderNum}:{OrderId}] - {MethodName} executing time method: {Elapsed}",
                    chequeTask.OrderNumber,
                    chequeTask.OrderId,
                    nameof(BeforeDoCheckAction),
                    timer.Elapsed);
                return new BeforeDoCheckActionResult();
            }
        }

        /// <summary>
        /// Prints the balance before the operation, points earned by this calculation, points spent
        /// across its positions and the resulting balance, between two separator lines.
        /// </summary>
        private void AddUserDataToCheque(in XElement afterCheque, in Clients.SailPlay.Models.UserData user, in CalcData calc)
        {
            afterCheque.Add(new XElement("line"));
            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Бонусов (до операции):"),
                new XAttribute("right", user.Points.Confirmed.ToString())));

            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Накоплено бонусов:"),
                new XAttribute("right", calc.Cart.TotalPoints.ToString())));

            var spentPoints = calc.Cart.Positions.Sum(x => x.DiscountPoints);
            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Списано бонусов:"),
                new XAttribute("right", spentPoints.ToString("0"))));

            afterCheque.Add(new XElement("line"));

            // Balance after = confirmed - spent + earned; for 500 confirmed, 120 spent and 35
            // earned this is 415. The cast to int drops any fractional part toward zero.
            var totalPoints = (int)(user.Points.Confirmed - spentPoints + calc.Cart.TotalPoints);

            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Бонусов (после операции):"),
                new XAttribute("right", totalPoints.ToString())));
        }

        /// <summary>
        /// Used for a split cheque: the header marks the figures as relating to the whole order,
        /// and the parent order is read through the split service to get its total spent points.
        /// </summary>
        private void AddUserDataToSplitCheque(in XElement afterCheque, in Clients.SailPlay.Models.UserData user, in CalcData calc, IOrder order)
        {
            var sailPlayOrder = _orderSplitService.GetSailPlayOrder(order);

            afterCheque.Add(new XElement("line"));

            afterCheque.Add(new XElement("center", "Информация по общему заказу"));
            afterCheque.Add(new XElement("line", " "));

            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Бонусов (до операции):"),
                new XAttribute("right", user.Points.Confirmed.ToString("0"))));

            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Накоплено бонусов:"),
                new XAttribute("right", calc.Cart.TotalPoints)));

            var spentPoints = calc.Cart.Positions.Sum(x => x.DiscountPoints); // только текущие списанные, для рассчета
            // The "spent" line shows the whole order's value from the split service, while the
            // balance below is computed from this cheque's positions, so the two figures can
            // differ.
            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Списано бонусов:"),
                new XAttribute("right", sailPlayOrder.DiscountPoints)));

            var totalPoints = (int)(user.Points.Confirmed - spentPoints + calc.Cart.TotalPoints);// используем spentPoints, потому что он пресчитывается для позиций в заказе

            afterCheque.Add(new XElement(
                "pair", new XAttribute("left", "Бонусов (после операции):"),
                new XAttribute("right", totalPoints.ToString())));

            afterCheque.Add(new XElement("line"));
        }

        /// <summary>
        /// Runs the function, warns when it took over two seconds and returns its result; if the
        /// function throws, the exception propagates and no warning is written.
        /// </summary>
        private T ExecuteMethodWithStopwatch<T>(string orderInfo, string funcInfo, Func<T> func)
        {
            var timer = new Stopwatch();
            timer.Start();

            var result = func.Invoke();

            timer.Stop();
            if (timer.Elapsed > TimeSpan.FromSeconds(2))
                _logger.Warning("[{order}] - to very loong executing method\r\nExecute: {info}\r\nElapsed: {elapsed}",
                    orderInfo,
                    funcInfo, timer.Elapsed);

            return result;
        }

        /// <summary>
        /// Same timing rule as the generic overload for steps that return nothing; exceptions from
        /// the action propagate to the caller's catch.
        /// </summary>
        private void ExecuteMethodWithStopwatch(string orderInfo, string funcInfo, Action action)
        {
            var timer = new Stopwatch();
            timer.Start();

            action.Invoke();

            timer.Stop();
            if (timer.Elapsed > TimeSpan.FromSeconds(2))
                _logger.Warning("[{order}] - to very loong executing method\r\nExecute: {info}\r\nElapsed: {elapsed}",
                    orderInfo,
                    funcInfo, timer.Elapsed);
        }    



        /// <inheritdoc/>
        /// <summary>
        /// Выполнить перед открытием смены
        /// </summary>
        /// <param name="device"></param>
        /// <param name="authUser"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void BeforeOpenSession(
            ICashRegisterInfo device,
            Resto.Front.Api.Data.Security.IUser authUser,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить после открытия смены
        /// </summary>
        /// <param name="device"></param>
        /// <param name="result"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void AfterOpenSession(
            ICashRegisterInfo device,
            Resto.Front.Api.Data.Device.Results.PostResult result,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить перед внесением
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sumToPayIn"></param>
        /// <param name="isCloseSession"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void BeforePayIn(
            ICashRegisterInfo device,
            decimal sumToPayIn,
            bool isCloseSession,
            Resto.Front.Api.Data.Security.IUser cashier,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить перед выплатой
        /// </summary>
        /// <param name="device"></param>
        /// <param name="availableSum"></param>
        /// <param name="sumToPayOut"></param>
        /// <param name="isCloseSession"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void BeforePayOut(
            ICashRegisterInfo device,
            decimal availableSum, 
            ref decimal sumToPayOut, 
            bool isCloseSession,
            Resto.Front.Api.Data.Security.IUser cashier,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить после печати
        /// </summary>
        /// <param name="chequeTask"> Задание на печать чека. </param>
        /// <param name="result"> Результат действия. </param>
        /// <param name="device"> Информация о ККМ </param>
        /// <param name="viewManager">Экранная форма</param>
        /// <returns></returns>
        /// <remarks>
        /// <para>
        /// В результат действия, можно добавить значения: <br />
        /// (string) "Message" – сообщение (выводится в информационном окне) и/или <br />
        /// (Action) "Confirmation" – метод, который будет вызван после десятисекундного ожидания. <br />
        /// Если в результате операции был включен тестовый режим, то перед вызовом обработчика 
        /// значение ключа будет сброшено на значение по умолчанию.
        /// </para>
        /// <para>
        /// Пример:<br />
        /// result.Add("Message", "Установлена связь с ККМ: Дата/время на ККМ = " + result.GetResult("time"));<br />
        /// result.Add("Confirmation", new Action(result.SaveError));
        /// </para>
        /// </remarks>
        public void AfterDoCheckAction(
            ChequeTask chequeTask, 
            Resto.Front.Api.Data.Device.Results.PostResult result,
            ICashRegisterInfo device,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить после внесения 
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sum"></param>
        /// <param name="result"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void AfterPayIn(
            ICashRegisterInfo device,
            decimal sum,
            Resto.Front.Api.Data.Device.Results.PostResult  result,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить после выплаты
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sum"></param>
        /// <param name="result"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void AfterPayOut(
            ICashRegisterInfo device,
            decimal sum,
            Resto.Front.Api.Data.Device.Results.PostResult result,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить после формирования X-отчета
        /// </summary>
        /// <param name="device"></param>
        /// <param name="result"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void AfterXReport(
            ICashRegisterInfo device,
            Resto.Front.Api.Data.Device.Results.PostResult result,
            IViewManager viewManager)
        {
            
        }


        /// <inheritdoc/>
        /// <summary>
        /// Выполнить после формирования Z-отчета
        /// </summary>
        /// <param name="device"></param>
        /// <param name="result"></param>
        /// <param name="authUser"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void AfterZReport(
            ICashRegisterInfo device,
            Resto.Front.Api.Data.Device.Results.PostResult result,
            Resto.Front.Api.Data.Security.IUser authUser,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить перед формированием X-отчета
        /// </summary>
        /// <param name="device"></param>
        /// <param name="authUser"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void BeforeXReport(
            ICashRegisterInfo device,
            Resto.Front.Api.Data.Security.IUser authUser,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc/>
        /// <summary>
        /// Выполнить перед формированием Z-отчета
        /// </summary>
        /// <param name="device"></param>
        /// <param name="cashRest"></param>
        /// <param name="authUser"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public void BeforeZReport(
            ICashRegisterInfo device,
            decimal cashRest,
            Resto.Front.Api.Data.Security.IUser authUser,
            IViewManager viewManager)
        {
            
        }

        /// <inheritdoc />
        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            // Ends the configuration subscription, so config and loyalty service stay as they were
            // at that moment.
            _disposable?.Dispose();
        }
    }
}

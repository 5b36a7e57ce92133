/*
 * Every 30 seconds, sends closed orders from this terminal to the loyalty service and marks them
 * as sent. Elapsed builds one base set: orders closed, opened within the last 10 days, and last
 * changed on the host terminal. From that set it sends unsent orders, then split orders that are
 * due, one per parent. SendOrder marks an order sent after a non-null response or after an
 * exception. The configuration and the loyalty service are replaced together when the
 * configuration changes.
 */
using System;
using System.Linq;
using Awesome.Worker;
using Awesome.Worker.Base;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Autofac;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;

namespace Plugin.App.Workers
{
    [Precreation]
    public class SendOrdersWorker : BaseWorker
    {
        private readonly IOperationService _operationService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly IOrderSplitService _orderSplitService;
        private readonly ILifetimeScope _scope;
        /// <summary>
        /// SendOrder reads this with ?., so a null service means nothing is sent.
        /// </summary>
        private ILoyaltySailPlayService LoyaltyService { get; set; }
        private SailPlayPluginConfig _pluginConfig;

        /// <summary>
        /// Owns the configuration subscription.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public SendOrdersWorker(
            Serilog.ILogger logger,
            IOperationService operationService,
            IOrderSplitService orderSplitService,
            ISafeExternalDataService safeExternalDataService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILifetimeScope scope)
            : base("SendOrdersWorker", 30.Seconds(), logger)
        {
            _scope = scope;
            _orderSplitService = orderSplitService;
            _operationService = operationService;
            _externalDataService = safeExternalDataService;

            LoyaltyService = _scope.Resolve<ILoyaltySailPlayService>();
            _pluginConfig = configurationService.Get();
            // Null configurations are ignored, and a burst of changes applies only the last one,
            // after 2 seconds with no further change. The loyalty service is then resolved again
            // from the scope.
            configurationService
            .Changed
            .WhereNotNull()
            .Throttle(2.Seconds())
            .Subscribe(conf =>
            {
                _pluginConfig = conf;
                LoyaltyService = _scope.Resolve<ILoyaltySailPlayService>();
            })
            .DisposeWith(_disposable);
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                if (_pluginConfig.PluginDisabled)
                    return;

                var terminalId = _operationService.GetHostTerminal().Id;
                // The 10-day window is on OpenTime. Example: an order opened 11 days ago and
                // closed today is excluded.
                var baseQuery = _operationService.GetOrders(false)
                                                 .Where(item => item.Status == OrderStatus.Closed &&
                                                                item.OpenTime > DateTime.Now.Subtract(TimeSpan.FromDays(10)))
                                                 .Where(item => item.LastChangedTerminalId == terminalId)
                                                 .AsQueryable();

                var notSendOrders = baseQuery
                    .Where(item => !item.IsSent(_externalDataService, Logger))
                    .ToList();

                if (notSendOrders.Any())
                {
                    Logger.Information("[{WorkerName}] Заказы подлежащие отправке: {Orders}",
                        nameof(SendOrdersWorker),
                        notSendOrders.Select(x => $"{x.Number.ToString()}:{x.Id.ToString()}"));

                    notSendOrders.ForEach(item => SendOrder(item));
                }

                var notSendSplitOrders = baseQuery.Where(entity => entity.ShouldSendSplitOrder(_externalDataService)).ToList();
                if (notSendSplitOrders.Any())
                {
                    // Split orders are grouped by parent id and only the first of each group is
                    // kept. Example: three parts of one order lead to a single SendOrder call with
                    // isSplit true.
                    notSendSplitOrders = notSendSplitOrders.GroupBy(o => o.GetParentId(_externalDataService)).Select(g => g.First()).ToList();
                    Logger.Information("[{WorkerName}] Разделенные заказы подлежащие отправке: {Orders}",
                        nameof(SendOrdersWorker),
                        notSendSplitOrders.Select(x => $"{x.Number.ToString()}:{x.Id.ToString()}"));

                    notSendSplitOrders.ForEach(item => SendOrder(item, true));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }


        private void SendOrder(IOrder order, bool isSplit = false)
        {
            // Orders the current configuration does not use are not marked, so they are checked
            // again on every tick.
            if (!order.IsUseOrder(_pluginConfig))
                return;

            PurchaseResponceContent responceContent = null;
            try
            {
                responceContent = LoyaltyService?.SendOrder(order);
            }
            catch (Exception ex)
            {
                // The order is marked as sent even though sending failed, so it is not sent again.
                Logger.Fatal(ex, "Не удалось отправить заказ {Number}:{Id} из за ошибки: {ErMsg}. Заказ будет считаться отправленным.", order.Number, order.Id, ex.Message);
                order.MarkAsSentWithSplit(_externalDataService, Logger, _orderSplitService, _operationService, isSplit);
                return;
            }

            // A null response, including one caused by a null LoyaltyService, leaves the order
            // unmarked, so it is sent again on the next tick.
            if (responceContent != null)
                order.MarkAsSentWithSplit(_externalDataService, Logger, _orderSplitService, _operationService, isSplit);
        }
    }
}

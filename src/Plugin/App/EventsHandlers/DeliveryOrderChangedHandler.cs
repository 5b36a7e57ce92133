/*
 * Watches delivery-order changes and, once a courier delivery is closed later than its expected
 * time by more than the configured number of minutes, adds the configured late-delivery tags to
 * the guest through the SailPlay user service. It then stores a flag in the order's external data
 * so that later changes to the same order do not tag the guest again. It also logs each newly
 * created delivery order with its payments. The config is cached in _config and replaced as remote
 * changes arrive. All subscriptions are held in _disposables and released together by Dispose.
 */
using System;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Serilog;
using Plugin.App.Interfaces;
using Plugin.Sdk.Services;
using Plugin.App.Models.Configs;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Collections.Generic;
using Plugin.App.Extensions;
using Plugin.Sdk.Extensions;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public class DeliveryOrderChangedHandler : IEventsHandler, IDisposable
    {
        private readonly IExternalDataService _externalDataService;
        private readonly ILogger _logger;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// External-data key for the per-order flag: SetDeliveryLateTag writes "True" under it, and
        /// IsSetUserTag reads it back.
        /// </summary>
        private readonly string _externalDataKey = "IsSendTagDeliveryLate";
        private SailPlayPluginConfig _config;

        /// <summary>
        /// Read from the current _config on every access, so a config change applies to the next
        /// tagging without resubscribing.
        /// </summary>
        private List<string> Tags => _config.OrderHandlingRule.DeliveryLateTags;

        public DeliveryOrderChangedHandler(
            IExternalDataService externalDataService,
            ILogger logger,
            ISailPlayUserService sailPlayUserService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            INotificationService notificationService,
            IOrderUserService orderUserService)
        {
            _externalDataService = externalDataService;
            _logger = logger;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _config = configurationService.Get();

            // Null configs are dropped, and within a 500 ms burst of changes only the last one
            // replaces _config.
            configurationService.Changed
                .WhereNotNull()
                .Throttle(500.Milliseconds())
                .Subscribe(config => _config = config)
                .DisposeWith(_disposables);

            // Grouping by order id before throttling gives each order its own 500 ms quiet window,
            // so only the final event of a burst of edits is checked and busy orders do not delay
            // one another. That final event must be untagged, a courier delivery, closed and late.
            notificationService.DeliveryOrderChanged
                .GroupBy(eventArgs => eventArgs.Entity.Id)
                .SelectMany(orderEvents => orderEvents.Throttle(TimeSpan.FromMilliseconds(500)))
                .Where(eventArgs => !IsSetUserTag(eventArgs.Entity))
                .Where(
                    eventArgs => eventArgs.Entity.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                .Where(eventArgs => eventArgs.Entity.DeliveryStatus == DeliveryStatus.Closed)
                .Where(eventArgs => CheckTimeDelivery(eventArgs.Entity))
                .Subscribe(eventArgs => { SetDeliveryLateTag(eventArgs.Entity); })
                .DisposeWith(_disposables);

            // Logs only Created events, with each payment shown as "type, sum, status"; null
            // Payments is logged as null.
            notificationService.DeliveryOrderChanged
                .Where(x => x.EventType == Resto.Front.Api.Data.Common.EntityEventType.Created)
                .Subscribe(args =>
                {
                    _logger.Debug(
                        "Создан заказ доставки {Num}:{Id}, типы оплат: {@Payments}.",
                        args.Entity.Number,
                        args.Entity.Id,
                        args.Entity.Payments?.Select(x => string.Join(", ", x.Type.Name, x.Sum, x.Status)));
                })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Subtracting the nullable times gives null when either time is missing, so the order is
        /// not treated as late. For example, expected 12:00, actual 12:40 and a delta of 30 gives
        /// 40 minutes, more than 30, so it returns true; exactly 30 minutes late returns false.
        /// </summary>
        private bool CheckTimeDelivery(IDeliveryOrder order)
        {
            var actualDeliverTime = order.ActualDeliverTime;
            var expectedDeliverTime = order.ExpectedDeliverTime;
            var deliverTime = actualDeliverTime - expectedDeliverTime;
            var deltaTime = _config.OrderHandlingRule.DeltaDeliveryLate.Minutes();

            if (deliverTime == null)
                return false;

            return deliverTime > deltaTime;
        }

        private bool IsSetUserTag(IDeliveryOrder order)
        {
            // A missing or unparsable value leaves isSetTag false, so the order counts as not yet
            // tagged.
            bool.TryParse(_externalDataService.TryGetOrderExternalData(_externalDataKey, order), out var isSetTag);

            return isSetTag;
        }

        private void SetDeliveryLateTag(IDeliveryOrder order)
        {
            // Orders that IsUseOrder rejects under the current config get neither the warning nor
            // the tags.
            if (!order.IsUseOrder(_config)) return;

            string phone = _orderUserService.GetUserPhone(order);

            try
            {
                _logger
                    ?.WithoutSentry()
                    .Warning(
                        "Delivery {number} delivered to {phone} to late.\r\nExpected deliver time: {ExpectedDeliverTime}\r\nActualDeliverTime: {ActualDeliverTime}",
                        order.Number, phone, order.ExpectedDeliverTime, order.ActualDeliverTime);

                // The flag is stored only when tagging reports success; after a failure a later
                // change to the same order can try again.
                if (_sailPlayUserService.TryAddTagsToUser(Tags, phone))
                    _externalDataService.SetOrderExternalData(_externalDataKey, true.ToString(), order);
            }
            catch (Exception ex)
            {
                // Any failure in logging, tagging or storing the flag ends here, so the flag stays
                // unset and the subscription keeps running.
                _logger
                    ?.WithoutSentry()
                    .Error(ex, "Error setting delivery late tag to user: {0}", phone);
            }
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}

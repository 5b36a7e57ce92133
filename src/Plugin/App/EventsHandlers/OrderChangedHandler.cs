/*
 * Does two jobs: registers guests of non-delivery orders automatically once an order stops
 * changing, and applies loyalty to open delivery orders whose origin the config allows. _config is
 * updated from config changes and used for registration, while the delivery path reads the
 * service's current config on each call. _createdClientIds records the clients registered in this
 * handler's lifetime, so each one is registered at most once by this handler.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Plugin.App.Models.Configs;
using ReactiveUI;
using Resto.Front.Api.Data.Brd;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class OrderChangedHandler : IEventsHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly INotificationService _notificationService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IDeliveryOrderCheckinService _deliveryOrderCheckinService;
        private readonly IOrderUserService _orderUserService;

        /// <summary>
        /// Grows by one id per successful registration and is never cleared; Contains is a linear
        /// scan.
        /// </summary>
        private readonly List<Guid> _createdClientIds;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        private SailPlayPluginConfig _config;

        public OrderChangedHandler(
            ILogger logger,
            INotificationService notificationService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IDeliveryOrderCheckinService deliveryOrderCheckinService,
            IOrderUserService orderUserService,
            ISailPlayUserService sailPlayUserService)
        {
            _deliveryOrderCheckinService = deliveryOrderCheckinService;
            _configurationService = configurationService;
            _notificationService = notificationService;
            _orderUserService = orderUserService;
            _sailPlayUserService = sailPlayUserService;
            _logger = logger;

            _createdClientIds = new List<Guid>();
            _config = _configurationService.Get();

            // Each emitted config replaces _config at once, with no throttling.
            _configurationService
                .Changed
                .Subscribe(item => _config = item)
                .DisposeWith(_disposable);

            // Per order id, only the last change after 2 seconds of quiet reaches
            // EnsureClientCreated, so a burst of edits produces one registration attempt.
            _notificationService.OrderChanged
                .Select(x => x.Entity)
                .GroupBy(order => order.Id)
                .SelectMany(orderEvents => orderEvents.Throttle(2.Seconds()))
                .Subscribe(EnsureClientCreated)
                .DisposeWith(_disposable);

            // Only delivery orders with a status below Closed pass, and every such change calls
            // the handler, since nothing is throttled here.
            _notificationService.DeliveryOrderChanged
                .Where(args => args.Entity.Status < OrderStatus.Closed)
                .Subscribe(DeliveryOrderChanged)
                .DisposeWith(_disposable);
        }

        private void DeliveryOrderChanged(EntityChangedEventArgs<IDeliveryOrder> args)
        {
            if (_configurationService.Get().PluginDisabled)
                return;

            var rule = _configurationService.Get().OrderHandlingRule;

            // Because && binds tighter than ||, loyalty is applied when source sending is on and
            // the origin is listed, or when sending without a source is on and the origin is null
            // or empty. For example, an empty origin with SendingDeliveryWithoutSource true
            // applies even if SendingDeliveryOrders is false.
            if (rule.SendingDeliveryOrders && rule.SourcesForSendig.Contains(args.Entity.OriginName)
                || rule.SendingDeliveryWithoutSource && string.IsNullOrEmpty(args.Entity.OriginName))
                _deliveryOrderCheckinService.TryApplyLoyaltyToDelivery(args.Entity);
        }

        private void EnsureClientCreated(IOrder order)
        {
            try
            {
                if (_config.PluginDisabled || !_config.AutoRegistrationEnabled) return;

                // Delivery orders are left to the delivery-order subscription and are not
                // registered here.
                if (order is IDeliveryOrder) return;

                IClient client = _orderUserService.GetOrderClient(order);

                if (client == null) return;

                if (_createdClientIds.Contains(client.Id))
                {
                    _logger.Information($"Гость {client.Id} был заведен в системе заранее.");
                    return;
                }

                // The id is recorded only on success, so a failed registration is retried on the
                // order's next settled change.
                if (_sailPlayUserService.EnsureGuestCreated(order, RegistrationType.Auto))
                    _createdClientIds.Add(client.Id);
            }
            catch (Exception ex)
            {
                // Catching here keeps errors from escaping into the Rx pipeline, where they would
                // end the OrderChanged subscription.
                _logger.Error(ex, ex.Message);
            }
        }

        public void Dispose()
        {
            _disposable?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}

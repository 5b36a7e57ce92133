/*
 * Deletes a voided order in the loyalty service when the void notification arrives, unless the
 * current remote configuration marks the plugin disabled. The constructor reads the configuration
 * once. It then keeps that cached copy current through the Changed stream. Both the notification
 * and configuration subscriptions sit in one composite, so Dispose releases them together.
 */
using System;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System.Reactive.Disposables;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class OrderStornedHandler : IEventsHandler
    {
        private readonly IDisposable _subscription;
        private readonly INotificationService _notificationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;
        private readonly ILifetimeScope _scope;

        /// <summary>
        /// This field is not readonly because the Changed subscription replaces it, so each event
        /// reads the latest pushed configuration.
        /// </summary>
        private SailPlayPluginConfig _config;

        public OrderStornedHandler(
            INotificationService notificationService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILogger logger,
            ILifetimeScope lifetimeScope)
        {
            _configurationService = configurationService;
            _notificationService = notificationService;
            _logger = logger;
            _scope = lifetimeScope;
            _config = _configurationService.Get();

            var disposable = new CompositeDisposable();
            disposable.Add(_notificationService.OrderStorned.Subscribe(OnOrderStorned));
            disposable.Add(_configurationService.Changed.Subscribe(item => _config = item));
            _subscription = disposable;
        }

        /// <summary>
        /// Resolved from the scope on every access instead of being injected, so each use gets
        /// whatever instance the container registration yields.
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        private void OnOrderStorned((IOrder order, Guid, Resto.Front.Api.Data.Security.IUser) arg)
        {
            if (_config.PluginDisabled)
            {
                return;
            }

            try
            {
                // Only the order from the event tuple is used; the other two tuple items are
                // ignored. Any exception is logged and swallowed here, so it does not escape the
                // handler.
                LoyaltyService.DeleteOrder(arg.order);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}

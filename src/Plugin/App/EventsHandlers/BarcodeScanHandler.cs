using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Clients.SailPlay.Models;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using ReactiveUI;

namespace Plugin.App.EventsHandlers
{
    /// <summary>
    /// Reacts to barcodes scanned on the order edit screen. It returns true only after a SailPlay
    /// guest has been attached to the order; every other path returns false.
    /// </summary>
    [Precreation]
    public sealed class BarcodeScanHandler : IEventsHandler, IDisposable
    {
        private readonly INotificationService _notificationService;
        private readonly IOperationService _operationService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IValidateService _validateService;
        private readonly ILogger _logger;
        private readonly ILifetimeScope _scope;
        private readonly CompositeDisposable _subscription = new CompositeDisposable();
        private SailPlayPluginConfig _config;

        public BarcodeScanHandler(ILifetimeScope lifetimeScope)
        {
            _notificationService = lifetimeScope.Resolve<INotificationService>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _validateService = lifetimeScope.Resolve<IValidateService>();
            _logger = lifetimeScope.Resolve<ILogger>();
            _scope = lifetimeScope;

            var configService = lifetimeScope
                .Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _config = configService.Get();

            // Config updates are throttled by 500 ms and null configs are dropped. Each scan reads
            // _config, so a scan always uses the latest accepted config.
            configService.Changed.Throttle(500.Milliseconds())
                .WhereNotNull()
                .Subscribe(config => _config = config)
                .DisposeWith(_subscription);
            _notificationService.OrderEditBarcodeScanned
                .Subscribe(OnBarcodeScanned)
                .DisposeWith(_subscription);
        }

        private bool OnBarcodeScanned((string barcode, IOrder order, IOperationService operationService, IViewManager viewManager) arg)
        {
            if (_config.PluginDisabled)
                return false;

            _logger.Information("iiko barcode scanned: {ScanValue}", arg.barcode);

            try
            {
                // The scan rule rewrites the barcode before any check, so every later check and
                // lookup sees the rewritten value.
                arg.barcode = arg.barcode.UseScanRule(_config);

                // A barcode matching either checkin check returns false without any user lookup.
                if (_validateService.QuickCheckin(arg.barcode))
                    return false;

                if (_validateService.ToppenCheckin(arg.barcode))
                    return false;

                UserData userData;
                string phone = null;
                string card = null;
                CheckInType checkInType;

                // Phone is tested before card, so a value matching both checks is treated as a
                // phone.
                if (_validateService.Phone(arg.barcode))
                {
                    var phoneNumber = arg.barcode.NormalizePhoneNumber();

                    arg.viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер телефона.");

                    userData = _sailPlayUserService.GetUserDataByPhone(phoneNumber);

                    phone = phoneNumber;
                    checkInType = CheckInType.Phone;
                }
                else if (_validateService.Card(arg.barcode))
                {
                    arg.viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер карты.");

                    userData = _sailPlayUserService.GetUserData(arg.barcode);

                    card = arg.barcode;
                    checkInType = CheckInType.Card;
                }
                else
                {
                    _operationService.AddErrorMessage($"Значение '{arg.barcode}' не было определено как телефон или карта.");
                    return false;
                }

                if (userData != null && userData.StatusCode == ResponceStatusCode.NotFound)
                {
                    // Only the scanned identifier is passed to CreateGuest; the other one (phone
                    // or card) stays null.
                    if (_config.AutoRegistrationEnabled)
                    {
                        userData = _sailPlayUserService.CreateGuest(phone, card, RegistrationType.Auto);
                    }
                    else
                    {
                        _operationService.AddErrorMessage("Гость не найден в SailPlay.");
                        return false;
                    }
                }

                // This rejects a null result as well as any status other than Ok, including an
                // unsuccessful CreateGuest result.
                if (userData is not {Status: ResponceStatus.Ok})
                {
                    _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                    return false;
                }

                _orderUserService.AddUser(arg.order, userData, checkInType, arg.operationService);

                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including failures in the scan rule or phone normalization,
                // reaches the cashier as the same generic message.
                _logger?.Error(ex, ex.Message);
                _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                return false;
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}

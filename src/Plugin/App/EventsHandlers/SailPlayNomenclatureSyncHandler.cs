/*
 * Sends the nomenclature through the basket service from two entry points: a plugins-menu button
 * and terminal tasks named send_sailplay_nomenclature. Both entry points share the parameterless
 * overload, which posts start and finish notifications and turns any exception into a returned
 * error message. The menu path checks the disabled flag and admin permission, then runs the send
 * on a background task. The terminal-task path runs the send on the calling thread and reports
 * Completed or Failed to the terminal service.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Tasks;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class SailPlayNomenclatureSyncHandler : IEventsHandler
    {
        private readonly IOperationService _operations;
        private readonly IDialogService _dialogService;
        private readonly ISailPlayBasketService _basketService;
        private readonly ILogger _logger;
        private readonly ITerminalService _terminalService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly CompositeDisposable _subscription = new CompositeDisposable();

        public SailPlayNomenclatureSyncHandler(ILifetimeScope lifetimeScope)
        {
            _operations = lifetimeScope.Resolve<IOperationService>();
            _dialogService = lifetimeScope.Resolve<IDialogService>();
            _basketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _logger = lifetimeScope.Resolve<ILogger>();
            _terminalService = lifetimeScope.Resolve<ITerminalService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();

            _operations.AddButtonToPluginsMenu(
                    "Отправка номенклатуры SailPlay",
                    SendSailPlayNomenclature)
                .DisposeWith(_subscription);

            // The TerminalTask<object> parameter selects the task overload here; the task payload
            // itself is not read.
            _terminalService.SubscribeTaskCreated<object>(
                "send_sailplay_nomenclature",
                SendSailPlayNomenclature);
        }

        private void SendSailPlayNomenclature(TerminalTask<object> task)
        {
            var error = SendSailPlayNomenclature();
            // A null error means success, and an empty object is sent as the result. Otherwise the
            // message goes back inside a TaskFailedResult.
            _terminalService.TaskCompleteAsync(task.Id, 
                                               error == null ? TerminalTaskStatus.Completed : TerminalTaskStatus.Failed,
                                               error == null ? (object)new { } : new TaskFailedResult { ErrorMessage = error });
        }

        /// <returns>Текст ошибки синхронизации или null, если она прошла</returns>
        private string SendSailPlayNomenclature()
        {
            try
            {
                // The two notifications bracket the send. The finish message is posted only if
                // SendNomenclature returns without throwing, and a thrown exception goes to the
                // catch instead.
                _operations.AddNotificationMessage("Запущена синхронизация номенклатуры.");
                _basketService.SendNomenclature();
                _operations.AddNotificationMessage("Завершена синхронизация номенклатуры.");
                return null;
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return e.Message;
            }
        }

        private void SendSailPlayNomenclature((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
        {
            // The disabled check runs before the admin permission check, so a disabled plugin
            // reports that error regardless of the user's rights.
            if (_configurationService.Get().PluginDisabled)
            {
                _dialogService.ShowNotification("Ошибка", "Для отправки номенклатуры необходимо включить плагин SailPlay в конфигурации.", "Назад");
                return;
            }

            try
            {
                if (arg.viewManager.CheckAdminPermission())
                {
                    // Runs on the thread pool so the button handler returns without waiting for
                    // the send. Exceptions from the send are caught inside the overload, so the
                    // catch below only covers this method's own calls.
                    Task.Run(() => { SendSailPlayNomenclature(); });
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка", "Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора.", "Назад");
                }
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

/*
 * Runs five health checks for the loyalty plugin and reports each as a DiagnosticItem. The checks
 * run in a fixed order: the discount payment type exists, the point payment type exists, the
 * plugin PIN authenticates, the configured server answers HTTP, and a login with freshly loaded
 * configuration matches the injected client's login. Each check builds its own item with a key, a
 * success flag, an optional message and a UTC timestamp. GetDiagnosticItems then stamps shared
 * identifiers on every item and hands each one to the processing service. Only the host and
 * plugin-user checks catch exceptions.
 */
using System;
using System.Collections.Generic;
using TerminalMonitoring.Sdk.Models;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Plugin.App.Models.Configs;
using Clients.SailPlay.Enums;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Services;
using Plugin.Sdk.Interfaces;
using RestSharp;
using Clients.SailPlay.Interfaces;
using TerminalService.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Interfaces;
using Autofac;
using NamedParameter = Autofac.NamedParameter;

namespace Plugin.App.Services
{
    public class DiagnosticService : IDiagnosticService
    {
        private readonly IOperationService _operationService;
        private readonly IGeneralConstantsService _constantsService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ITerminalServiceConfiguration _terminalServiceConfiguration;
        private readonly IDiagnosticItemProcessingService _diagnosticItemProcessingService;
        private readonly ILoginClient _loginClient;

        public DiagnosticService(IOperationService operationService,
                                 IGeneralConstantsService constantsService,
                                 IOrderPaymentService orderPaymentService,
                                 RemoteConfigurationService<SailPlayPluginConfig> configurationService,
                                 ITerminalServiceConfiguration terminalServiceConfiguration,
                                 IDiagnosticItemProcessingService diagnosticItemProcessingService,
                                 ILoginClient loginClient)
        {
            _operationService = operationService;
            _constantsService = constantsService;
            _orderPaymentService = orderPaymentService;
            _configurationService = configurationService;
            _terminalServiceConfiguration = terminalServiceConfiguration;
            _diagnosticItemProcessingService = diagnosticItemProcessingService;
            _loginClient = loginClient;
        }

        /// <summary>
        /// Always returns exactly five items, in the order listed. All five checks finish before
        /// any item is stamped, so an exception escaping any check ends the call before any item
        /// reaches the processing service.
        /// </summary>
        public IEnumerable<DiagnosticItem> GetDiagnosticItems()
        {
            var items = new List<DiagnosticItem>()
            {
                CheckDiscountPaymentType(),
                CheckPointPaymentType(),
                CheckPluginUser(),
                CheckHostAccess(),
                CheckTokenAccess()
            };
            foreach (var item in items)
            {
                // Each item gets its own Guid. The terminal id and component key are the same for
                // every item in one run.
                item.Id = Guid.NewGuid();
                item.TerminalId = _terminalServiceConfiguration.DeviceGuid;
                item.ComponentKey = _constantsService.ComponentKey;
                _diagnosticItemProcessingService.AcceptModel(item);
            }
            return items;
        }

        /// <summary>
        /// Sends GET "/" to the first configured account's server. Any HTTP answer counts as
        /// success, even an error code such as 404 or 500. Only a missing response or an exception
        /// fails the check.
        /// </summary>
        private DiagnosticItem CheckHostAccess()
        {
            var diagnosticKey = "host_access";
            var item = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow,
            };
            try
            {
                var request = new RestRequest("/", Method.Get);
                // Reads the current configuration with Get(), unlike CheckTokenAccess, which calls
                // Load(). If reading the account or building the client throws, the catch reports
                // the exception message.
                using var client = new RestClient(_configurationService.Get().FirstSailPlayAccount.Server);
                var result = client.Execute(request);

                // RestSharp sets StatusCode to 0 when no HTTP response arrived at all.
                if (result.StatusCode == 0)
                {
                    item.Success = false;
                    item.Description = "Хост SailPlay недоступен, проверьте доступ к сети интернет.";
                }
            }
            catch (Exception ex)
            {
                // Turning the exception into a failed item lets the remaining checks still run.
                item.Success = false;
                item.Description = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// Loads the configuration and resolves a second login client for its first account, then
        /// logs in with it. The first matching branch wins, in this order: no response (status 0),
        /// a non-success HTTP status, different statuses between the two logins, and finally an
        /// Error status. Exceptions are not caught here and leave GetDiagnosticItems.
        /// </summary>
        private DiagnosticItem CheckTokenAccess()
        {
            var diagnosticKey = "config_validation";
            var config = _configurationService.Load();
            // Autofac matches a NamedParameter by constructor parameter name, so "sailPlayConfig"
            // must be the name the registered login client's constructor uses.
            var client = PluginContext.Container.Resolve<ILoginClient>(new NamedParameter("sailPlayConfig", config.FirstSailPlayAccount));
            var item = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow,
            };
            var responce = client.Login();

            if (responce.StatusCode == 0)
            {
                item = new DiagnosticItem
                {
                    Description = "Не удалось валидировать конфиг. Сервис не ответил.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }
            else if (!responce.IsSuccessStatusCode)
            {
                item = new DiagnosticItem
                {
                    Description = "Система SailPlay ответила ошибкой.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }
            else if (responce?.Data?.Status != _loginClient.Login()?.Data?.Status)
            {
                // Reached only after a successful HTTP status. The injected client logs in again,
                // and the two Data statuses are compared; a null Data on only one side counts as
                // different. Example: fresh login Ok, injected login Error, so the config counts
                // as changed.
                item = new DiagnosticItem
                {
                    Description = "Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }
            else if (responce.Data.Status == ResponceStatus.Error)
            {
                // Both statuses were equal, so here both logins returned Error, and the server's
                // message is shown.
                item = new DiagnosticItem
                {
                    Description = responce.Data.Message,
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }

            // If no branch matched, the success item built above is returned.
            return item;
        }

        /// <summary>
        /// Passes when a discount payment type object is returned, and fails on null. No
        /// description is set on success.
        /// </summary>
        private DiagnosticItem CheckDiscountPaymentType()
        {
            var diagnosticKey = "discount_payment_type";

            if (_orderPaymentService.GetDiscountPaymentType() != null)
            {
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }

            return new DiagnosticItem
            {
                Description = "Тип оплаты не создан.",
                Success = false,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow,
            };
        }

        /// <summary>
        /// Same rule as the discount check. Both failures use the same text, so only DiagnosticKey
        /// tells them apart.
        /// </summary>
        private DiagnosticItem CheckPointPaymentType()
        {
            var diagnosticKey = "point_payment_type";

            if (_orderPaymentService.GetPointPaymentType() != null)
            {
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }

            return new DiagnosticItem
            {
                Description = "Тип оплаты не создан.",
                Success = false,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow,
            };
        }

        /// <summary>
        /// Success means only that AuthenticateByPin returned without throwing; its result is not
        /// used.
        /// </summary>
        private DiagnosticItem CheckPluginUser()
        {
            var diagnosticKey = "plugin_user";

            try
            {
                var pluginPin = _constantsService.IikoUserPin;
                _operationService.AuthenticateByPin(pluginPin);

                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }
            catch (Exception)
            {
                // Any exception is reported as a missing plugin user, and its message is dropped.
                return new DiagnosticItem
                {
                    Description = "Не найден пользователь для плагина.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow,
                };
            }
        }
    }
}

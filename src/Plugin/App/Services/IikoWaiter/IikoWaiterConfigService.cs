/*
 * Keeps an external waiter server and its JSON config file in step with the plugin's remote
 * configuration. The constructor takes the current server settings as a baseline. It then writes
 * the loyalty section of WaiterServerConfig.json and starts the server only if that write
 * succeeded and the settings are enabled. After that, every configuration change that differs from
 * the baseline goes to ConfigChanged. ConfigChanged starts, stops or restarts the server, rewrites
 * the file, and stores a copy as the new baseline. Dispose ends the change subscription.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Server.IikoWaiter.Interfaces;
using Serilog;

namespace Plugin.App.Services.IikoWaiter
{
    public class IikoWaiterConfigService : IDisposable
    {
        private readonly IDisposable _changedSubscription;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IPluginIntegrationService _integrationService;
        private readonly IOrderPaymentService _paymentService;
        private readonly IIikoWaiterServer _server;
        private readonly ILogger _logger;
        /// <summary>
        /// Baseline used to detect changes; the subscription callback and ConfigChanged both read
        /// it, and ConfigChanged replaces it.
        /// </summary>
        private IikoWaiterServerConfig _config;

        public IikoWaiterConfigService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IPluginIntegrationService integrationService,
            IOrderPaymentService paymentService,
            IIikoWaiterServer server,
            ILogger logger)
        {
            _configurationService = configurationService;
            _integrationService = integrationService;
            _paymentService = paymentService;
            _server = server;
            _logger = logger;

            // Set before subscribing so the first change notification has something to compare
            // against.
            _config = _configurationService.Get().IikoWaiterServerConfig;
            _changedSubscription = _configurationService.Changed
                .Subscribe(x =>
                {
                    if (!IsSame(x.IikoWaiterServerConfig, _config))
                    {
                        ConfigChanged(x.IikoWaiterServerConfig);
                    }
                });

            // If the config file is missing or cannot be parsed, the server stays stopped even
            // when Enabled is true.
            if (TryChangeIikoWaiterConfig(_config) && _config.Enabled)
            {
                _server.Start(_config.Host, _config.Port);
            }
        }

        private void ConfigChanged(IikoWaiterServerConfig config)
        {
            // A change to Enabled takes effect right away, using the new host and port.
            if (config.Enabled != _config.Enabled)
            {
                if (config.Enabled)
                {
                    _server.Start(config.Host, config.Port);
                }
                else
                {
                    _server.Stop();
                }
            }

            // Example: Enabled goes false→true with the same host and port. The block above calls
            // Start, then this branch rewrites the file and calls Restart. For true→false, Stop
            // runs and the file is rewritten with Enabled false, with no restart. If only the port
            // changes from 5000 to 5001 while enabled, the file is rewritten and Restart uses
            // 5001.
            if (config.Host != _config.Host || config.Port != _config.Port || config.Enabled != _config.Enabled)
            {
                if (TryChangeIikoWaiterConfig(config) && config.Enabled)
                {
                    _server.Restart(config.Host, config.Port);
                }
            }

            // The baseline is updated even when the file write failed, so the same settings are
            // not reapplied until a later change. Clone stores a separate object, so later edits
            // to the incoming instance do not change the baseline.
            _config = Clone(config);
        }

        private bool TryChangeIikoWaiterConfig(IikoWaiterServerConfig config)
        {
            var pathToCurrentDirectory = _integrationService.GetConfigsDirectoryPath();
            // GetParent returns null for a root directory. The empty-string fallback then makes
            // the combined path relative to the process's current directory.
            var pathToParentDirectory = Directory.GetParent(pathToCurrentDirectory)?.FullName;
            var pathToConfigDirectory = Path.Combine(pathToParentDirectory ?? string.Empty, "WaiterServer");
            // The resolved location is <parent of configs
            // dir>/WaiterServer/WaiterServerConfig.json.
            var pathToConfigFile = Path.Combine(pathToConfigDirectory, "WaiterServerConfig.json");

            if (File.Exists(pathToConfigFile))
            {
                try
                {
                    var json = File.ReadAllText(pathToConfigFile);
                    var jObject = JObject.Parse(json);
                    // Missing Loyalty or ExternalLoyalty objects are created so the assignments
                    // below have a target. If either exists but is not an object, indexing throws
                    // and the general catch handles it. All other keys in the file are kept.
                    jObject["Loyalty"] ??= new JObject();
                    jObject["Loyalty"]!["ExternalLoyalty"] ??= new JObject();
                    jObject["Loyalty"]!["ExternalLoyalty"]!["Enabled"] = config.Enabled;
                    jObject["Loyalty"]!["ExternalLoyalty"]!["Url"] = $"http://{config.Host}:{config.Port}";
                    jObject["Loyalty"]!["ExternalLoyalty"]!["BonusPaymentTypeId"] = _paymentService.GetPointPaymentType().Id.ToString();
                    // The deposit id is written as Guid.Empty, whatever DepositPaymentTypeId holds
                    // in the config.
                    jObject["Loyalty"]!["ExternalLoyalty"]!["DepositPaymentTypeId"] = Guid.Empty.ToString();
                    // JObject.ToString writes indented JSON, so the file's layout is reformatted
                    // on every write.
                    json = jObject.ToString();
                    File.WriteAllText(pathToConfigFile, json);
                    return true;
                }
                catch (JsonReaderException jre)
                {
                    // Malformed JSON leaves the file unchanged, and the method returns false.
                    _logger.Error("Конфиг IikoWaiter был некорректного формата: {ErMsg}", jre.Message);
                }
                catch (Exception er)
                {
                    _logger.Error(er, "Ошибка при попытке изменить конфиг IikoWaiter", er.Message);
                }
            }
            else
            {
                // A missing file is logged at Information level rather than as an error.
                _logger.Information("Не удалось найти конфигурацию IikoWaiter по пути {Path}", pathToConfigFile);
            }

            return false;
        }

        /// <summary>
        /// Compares more fields than ConfigChanged reacts to. A change only to
        /// CreateUrlReservationsAutomatically still reaches ConfigChanged, but it only refreshes
        /// the baseline.
        /// </summary>
        private static bool IsSame(IikoWaiterServerConfig a, IikoWaiterServerConfig b)
        {
            if (a == null && b == null)
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            return a.Enabled == b.Enabled &&
                   a.Host == b.Host &&
                   a.Port == b.Port &&
                   a.CreateUrlReservationsAutomatically == b.CreateUrlReservationsAutomatically &&
                   a.DepositPaymentTypeId == b.DepositPaymentTypeId;
        }

        private static IikoWaiterServerConfig Clone(IikoWaiterServerConfig source)
        {
            return new()
            {
                Enabled = source.Enabled,
                Host = source.Host,
                Port = source.Port,
                CreateUrlReservationsAutomatically = source.CreateUrlReservationsAutomatically,
                DepositPaymentTypeId = source.DepositPaymentTypeId
            };
        }
        public void Dispose()
        {
            _changedSubscription?.Dispose();
        }
    }
}

/*
 * Plugin configuration read by the base remote configuration service from
 * sailplay_plugin_config.json. Load replaces a missing config or account with defaults and
 * upgrades an http server address to https. Each configuration update published through the
 * terminal service is answered by sending the store department id back as a terminal attribute.
 */
using Clients.SailPlay.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using LazyCache;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services.SailPlay;

public sealed class SailPlayPluginConfigurationService : RemoteConfigurationService<SailPlayPluginConfig>
{
    private readonly ITerminalService _terminalService;
    public SailPlayPluginConfigurationService(ITerminalService terminalService,
        GeneralTerminalInfo terminalInfo,
        IAppCache appCache,
        ILogger logger) : base(terminalService, terminalInfo, appCache, logger)
    {
        _terminalService = terminalService;
        // Subscribing in the constructor makes every later configuration update trigger
        // SendDepartmentId.
        terminalService.SubscribeUpdateConfiguration<SailPlayPluginConfig>(SendDepartmentId);

    }

    private void SendDepartmentId(SailPlayPluginConfig config)
    {
        try
        {
            var attributes = new List<KeyValuePair<string, string>>
            {
                new("SailPlay.StoreDepartment.Id", config?.FirstSailPlayAccount?.StoreDepartmentId ?? " ")
            };

            // Blocks the update handler until the attribute upload completes. Any failure is
            // logged and swallowed, so the handler never throws.
            _terminalService.UpdateAttributesAsync(attributes, CancellationToken.None).Wait();
        }
        catch (Exception e)
        {
            Logger?.Error($"Не удалось отправить атрибут SailPlay.StoreDepartment.Id. Ошибка: {e.Message}");
            return;
        }
    }

    protected override string ConfigFileName => @"sailplay_plugin_config.json";

    public override SailPlayPluginConfig Load()
    {
        SailPlayPluginConfig? config = base.Load();

        config ??= GetDefaultConfig();

        // Fills in the default account when the loaded file has none.
        config.FirstSailPlayAccount ??= GetDefaultConfig()?.FirstSailPlayAccount;

        if (config.FirstSailPlayAccount?.Server != null && config.FirstSailPlayAccount.Server.TrimStart().StartsWith("http://"))
        {
            config.FirstSailPlayAccount.Server = config.FirstSailPlayAccount.Server.Replace("http://", "https://");
        }

        return config;
    }

    protected override SailPlayPluginConfig GetDefaultConfig() =>
        new()
        {
            FirstSailPlayAccount = new SailPlayConfig
            {
                Server = "https://sailplay.ru",
                PinCode = string.Empty,
                StoreDepartmentId = "",
                StoreDepartmentKey = ""
            },
            IsBonusesUse = true,
            PrintAdditionalInformation = true,
            AutoShowLoyalty = true,
            AutoRegistrationEnabled = false,
            RegistrationEnabled = false,
            DarkMode = true,
            RangeCountCharCardNumber = "10",
            OrderHandlingRule = new OrderHandlingRule()
        };
}

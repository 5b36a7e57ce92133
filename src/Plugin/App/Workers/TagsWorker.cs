/*
 * Every 30 minutes, refreshes the Visible and Manual tag categories from the user service and logs
 * the resulting tag values. The configuration is kept current through the Changed subscription,
 * and a disabled plugin skips the refresh.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Awesome.Worker;
using Awesome.Worker.Base;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Autofac;
using Plugin.App.Enums;
using Serilog;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Extensions;

namespace Plugin.App.Workers
{
    [Precreation]
    public class TagsWorker : BaseWorker
    {
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private SailPlayPluginConfig _config;

        public TagsWorker(ISailPlayUserService sailPlayUserService,
                          RemoteConfigurationService<SailPlayPluginConfig> configurationService,
                          ILogger logger)
            : base("TagsWorker", 30.Minutes(), logger)
        {
            _sailPlayUserService = sailPlayUserService;
            _configurationService = configurationService;
            _config = _configurationService.Get();
            _configurationService.Changed.Subscribe(item =>
            {
                _config = item;
            });
            Start();
        }

        public override void Elapsed()
        {
            if (_config.PluginDisabled)
                return;

            TagCategoryName[] categories = new[] { TagCategoryName.Visible, TagCategoryName.Manual };
            foreach (var categoryName in categories)
            {
                // force: true is passed on every run. A null result leaves tags null, and null is
                // what gets logged.
                var tags = _sailPlayUserService.GetCategoryTags(categoryName, force: true)?.Select(x => x.TagValue).ToArray();
                Logger.Information("Updated list of category {CategoryName} tags: {Tags}", Enum.GetName(typeof(TagCategoryName), categoryName), tags);
            }
        }
    }
}

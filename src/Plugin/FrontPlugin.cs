/*
 * Registers the plugin's services with the Autofac container. Caching, check-in, order split,
 * endpoint state, integration and config services are singletons. Several are auto-activated, so
 * they are created when the container is built. The HTTP client wrappers get a new instance on
 * every resolve. SailPlay and Toppen settings are read from the remote configuration service at
 * resolve time, and Stop does nothing.
 */
using System.Collections.Generic;
using System.IO;
using Autofac;
using Autofac.Core;
using Clients.Payload.Interfaces;
using Clients.Payload.Client;
using Clients.SailPlay;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Clients.Toppen.Clients;
using Clients.Toppen.Interfaces;
using Clients.Toppen.Models;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Services.IikoFront;
using Plugin.App.Services.IikoWaiter;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Serilog;
using Server.IikoWaiter.Extensions;
using Unit = System.Reactive.Unit;

namespace Plugin
{
	public class FrontPlugin : IFrontPlugin
	{

		private SailPlayPluginConfig _config;
		public Dictionary<string, string> GetTags(IComponentContext context)
		{
			return new Dictionary<string, string>();
		}

		public void Configuration(ContainerBuilder builder)
		{
			// One CachingService instance is shared by everything that depends on IAppCache.
			builder.Register(context => new CachingService()).As<IAppCache>().SingleInstance();

			builder.RegisterType<ToppenCheckinService>().As<IToppenCheckinService>().SingleInstance().AutoActivate();
			builder.RegisterType<QuickCheckinService>().As<IQuickCheckinService>().SingleInstance().AutoActivate();
			builder.RegisterType<OrderSplitService>().As<IOrderSplitService>().SingleInstance();

			builder.RegisterType<PromocodeClient>().As<IPromocodeClient>();
			builder.RegisterType<PurchaseClient>().As<IPurchaseClient>();
			builder.RegisterType<SenderClient>().As<ISenderClient>();
			builder.RegisterType<BasketClient>().As<IBasketClient>();
			builder.RegisterType<LoginClient>().As<ILoginClient>();
			builder.RegisterType<UserClient>().As<IUserClient>();
			builder.RegisterType<PayloadClient>().As<IPayloadClient>();

			builder.RegisterType<SailPlayEndpointStateService>().As<ISailPlayEndpointStateService>().SingleInstance();
			builder.RegisterType<ToppenClient>().As<IToppenClient>();

			builder.RegisterType<VtbIntegrationService>().AsSelf().SingleInstance().AutoActivate();
			// After the container is built, this resolves IGuestScreenContextService and calls
			// Register on it once.
			builder.RegisterBuildCallback(c => c.Resolve<IGuestScreenContextService>().Register());

			// Right after the singleton is created, external data defaults to a public file cache.
			builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance().OnActivated(e=>
			{
				e.Instance.DefaultExternalDataCacheOptions = new ExternalDataCacheOptions
				{
					CacheType = CacheType.File,
					IsPublic = true
				};
				
			});
			
			// Registered per dependency, so each resolve calls Get again and returns the first
			// SailPlay account of the configuration as it is at that moment.
			builder.Register(context =>
			{
				var configService = context.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
				var config = configService.Get();

				return config.FirstSailPlayAccount;
			}).As<SailPlayConfig>().InstancePerDependency();
			
			builder.Register(context =>
			{
				// Unlike the SailPlay registration, the configuration is fetched only on the first
				// resolve and kept in this plugin instance, so later resolves return the
				// ToppenConfig from that first fetch.
				if (_config == null)
				{
					var configService = context.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
					_config = configService.Get();
				}

				return _config.ToppenConfig;
			}).AsSelf();
			
			// The waiter integration is added through its extension method; its config service is
			// an auto-activated singleton.
			builder.AddIikoWaiter<IikoWaiterIntegrationService>();
			builder.RegisterType<IikoWaiterConfigService>().AsSelf().SingleInstance()
				.AutoActivate();
			
		}

		public void Stop(IContainer container)
		{
		}
	}
}

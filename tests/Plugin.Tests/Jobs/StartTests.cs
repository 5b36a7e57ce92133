/*
 * Starts the plugin against the SailPlay stand server and checks the configuration it fetched
 * through the terminal service. It then checks the loyalty service and button, pushes a new
 * configuration, stops the plugin and checks that the host keeps no container or payment
 * processors.
 */
using System.Linq;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Tests.Clients;
using Xunit;

namespace Plugin.Tests.Jobs
{
	[Collection(PluginCollection.Name)]
	public sealed class StartTests
	{
		private readonly SailPlayServerFixture _server;

		public StartTests(SailPlayServerFixture server) => _server = server;

		[Fact]
		public void EntryPointStartsWholeTakesConfigFromTerminalServiceAndStops()
		{
			var run = new PluginRun(_server);
			try
			{
				var config = run.Container.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get();
				Assert.Equal(_server.Url, config.FirstSailPlayAccount.Server);
				Assert.NotNull(run.Container.Resolve<ILoyaltySailPlayService>());
				Assert.True(CheckinJobsTests.HasLoyaltyButton(run));

				// The pushed JSON changes only the store department id, and the terminal is
				// expected to expose the new value as an attribute.
				run.Terminal.UpdateConfiguration($"{{\"FirstSailPlayAccount\":{{\"Server\":\"{_server.Url}\",\"StoreDepartmentId\":\"1002\",\"StoreDepartmentKey\":\"demo-key\",\"PinCode\":\"1234\"}}}}");
				Assert.Equal("1002", run.Terminal.Attributes["SailPlay.StoreDepartment.Id"]);
			}
			finally
			{
				run.Dispose();
			}
			// These checks run after the finally block, so they confirm that Dispose clears the
			// static plugin context and the host's processors.
			Assert.Null(App.PluginContext.Container);
			Assert.Empty(run.Host.PaymentProcessors);
		}
	}
}

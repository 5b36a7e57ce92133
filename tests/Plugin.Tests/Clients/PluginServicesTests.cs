/*
 * Exercises the plugin-level SailPlay services against the shared local SailPlay server from
 * SailPlayServerFixture. It checks how they turn server replies and connection failures into their
 * own results. Each service is built over a fresh client and SailPlayEndpointStateService. The
 * user service also gets its own temporary configuration directory and an IAppCache that callers
 * may share between instances. That shared cache lets one test compare a service pointed at an
 * unreachable address with one pointed at the live server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Resto.Front.Api.Host;
using Serilog;
using TerminalService.Sdk.Services;
using Xunit;

namespace Plugin.Tests.Clients
{
	/// <summary>Сервисы плагина поверх клиентов и замены SailPlay.</summary>
	[Collection(SailPlayServerCollection.Name)]
	public class PluginServicesTests
	{
		/// <summary>
		/// A logger built with no sinks, so service logging goes nowhere during the tests.
		/// </summary>
		private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();
		private readonly SailPlayServerFixture _server;

		public PluginServicesTests(SailPlayServerFixture server) => _server = server;

		[Fact]
		public void CheckPromocode_TellsAvailableFinishedUnknownAndUnreachable()
		{
			// Builds a promocode service whose client targets the given server, or the fixture
			// address when server is null; the first and third constructor arguments are passed as
			// null.
			OrderPromocodeService Service(string server) =>
				new(null, new PromocodeClient(_server.Config(server), new SailPlayEndpointStateService()), null, Logger);

			// Lowercase sale10 is found just as SALE10 is below.
			Assert.Equal(PromocodeStatus.Ok, Service(null).CheckPromocode("sale10"));
			Assert.Equal(PromocodeStatus.NotAvailable, Service(null).CheckPromocode("OLD50"));
			Assert.Equal(PromocodeStatus.NotFound, Service(null).CheckPromocode("NO-SUCH"));
			// An unreachable server gives NotFound, the same status as an unknown code.
			Assert.Equal(PromocodeStatus.NotFound, Service("https://localhost:1").CheckPromocode("SALE10"));
			Assert.Equal(new[] { "Скидка 10% по промокоду" }, Service(null).GetPromocodeInfo("SALE10").MarketingAction.Select(a => a.Name));
			Assert.Null(Service(null).GetPromocodeInfo("NO-SUCH"));
			// A reachable host on a path with no API still yields null rather than an exception.
			Assert.Null(Service(_server.Url + "/no-api").GetPromocodeInfo("SALE10"));
		}

		private SailPlayUserService UserService(IAppCache cache, string server = null, IOperationService operations = null)
		{
			// Each call gets a new GUID-named temporary directory, so configuration written by one
			// service instance never reaches another.
			var directory = Path.Combine(Path.GetTempPath(), "sailplay-user-service-" + Guid.NewGuid().ToString("N"));
			var config = new SailPlayPluginConfigurationService(new LocalTerminalService(Path.Combine(directory, LocalTerminalService.FileName)),
				new GeneralTerminalInfo { ConfigsDirectoryPath = directory }, cache, Logger);
			return new SailPlayUserService(Logger, new UserClient(_server.Config(server), new SailPlayEndpointStateService()), null, cache, config, operations);
		}

		[Fact]
		public void SailPlayUserService_ReadsGuestHistoryTagsAndNotFound()
		{
			var client = new UserClient(_server.Config(), new SailPlayEndpointStateService());
			var service = UserService(new CachingService());
			var phone = UserClientTests.NewPhone();
			client.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);

			// 79990000001 is a guest the server already knows, while the other phone here is new
			// and unregistered.
			var anna = service.GetUserDataByPhone("79990000001");
			var unknown = service.GetUserDataByPhone(UserClientTests.NewPhone());
			var tags = service.GetTagsByPhone("79990000001");
			// The freshly created guest has a single history entry, its registration, with a delta
			// of 100 and a balance of 100.
			var history = service.GetPointsHistory(service.GetUserDataByPhone(phone)).Single();

			Assert.Equal(ResponceStatus.Ok, anna.Status);
			Assert.Equal(ResponceStatusCode.NotFound, unknown.StatusCode);
			Assert.Contains(tags, t => t.TagValue == "VIP" && t.TagCategory == TagCategoryName.Visible);
			Assert.Equal("Регистрация", history.Title);
			Assert.Equal(100, history.DeltaPoints);
			Assert.Equal(100, history.CurrentPointBalance);
		}

		[Fact]
		public void SailPlayUserService_WithSailPlayUnreachable_ShowsUpdateErrorAndKeepsNoEmptyHistory()
		{
			var cache = new CachingService();
			var host = new FrontHost();
			// Only this instance points at the unreachable address and reports through
			// host.Operations, whose messages the test reads back.
			var down = UserService(cache, "https://localhost:1", host.Operations);
			var phone = UserClientTests.NewPhone();
			new UserClient(_server.Config(), new SailPlayEndpointStateService()).CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);

			Assert.Null(down.UpdateUserDataByPhone(phone, newFirstName: "Мария"));
			Assert.Contains("Ошибка: Не удалось сохранить данные пользователя. Вы можете пропустить этот этап.", host.Messages);
			// The failed read returns null instead of an empty list.
			Assert.Null(down.GetPointsHistoryByPhone(phone));
			// A second service on the live server shares the same cache and still finds the
			// registration entry, so the failed call left nothing in the cache that hides the real
			// history.
			Assert.Equal("Регистрация", UserService(cache).GetPointsHistoryByPhone(phone).Single().Title);
		}
	}
}

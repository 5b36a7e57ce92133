/*
 * Exercises UserClient and LoginClient against the shared local SailPlay server. It covers login,
 * guest lookup by phone or magnetic card, registration, merging, profile updates, tags, tag
 * categories, custom variables, attributes, marketing actions and an unreachable server. Tests
 * that change data register a fresh guest through NewPhone so they stay independent of one
 * another. Read-only tests use the guest whose phone is held in Anna.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Clients.SailPlay.Base;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Xunit;

namespace Plugin.Tests.Clients
{
	[Collection(SailPlayServerCollection.Name)]
	public class UserClientTests
	{
		private const string Anna = "79990000001";
		/// <summary>
		/// Shared by all tests and threads, and changed only through Interlocked.Increment.
		/// </summary>
		private static int _counter;
		private readonly SailPlayServerFixture _server;
		private readonly UserClient _users;

		public UserClientTests(SailPlayServerFixture server)
		{
			_server = server;
			_users = new UserClient(server.Config(), new SailPlayEndpointStateService());
		}

		/// <summary>
		/// Builds an 11-digit phone: the prefix 7995, then seven digits made from the tick count
		/// modulo 1,000,000, times 10, plus the last digit of the counter. For example, a tick
		/// remainder of 42 with counter 13 gives 420 + 3 = 423, formatted as 0000423, so the phone
		/// is 79950000423. Other test classes call this as well.
		/// </summary>
		internal static string NewPhone() => "7995" + (DateTime.UtcNow.Ticks % 1000000 * 10 + Interlocked.Increment(ref _counter) % 10).ToString("0000000");

		private static KeyValuePair<UserIdParam, object> Phone(string phone) => new(UserIdParam.Phone, phone);

		[Fact]
		public void Login_GivesToken_AndWrongPinIsAnError()
		{
			// Resolving through Autofac with a NamedParameter supplies LoginClient's constructor
			// parameter named sailPlayConfig by name.
			var builder = new ContainerBuilder();
			builder.RegisterType<LoginClient>().As<ILoginClient>();
			using var container = builder.Build();
			var ok = container.Resolve<ILoginClient>(new NamedParameter("sailPlayConfig", _server.Config())).Login();
			// The same settings with a different PIN code.
			var wrong = new LoginClient(new SailPlayConfig { Server = _server.Url, StoreDepartmentId = "1001", StoreDepartmentKey = "demo-key", PinCode = "0000" }).Login();

			Assert.Equal(ResponceStatus.Ok, ok.Data.Status);
			Assert.False(string.IsNullOrEmpty(ok.Data.Token));
			// A wrong PIN still gives an HTTP success; the failure shows only in the body status
			// and message.
			Assert.True(wrong.IsSuccessStatusCode);
			Assert.Equal(ResponceStatus.Error, wrong.Data.Status);
			Assert.NotEmpty(wrong.Data.Message);
		}

		[Fact]
		public void GetUserInfo_ByPhoneAndCard_ReadsGuestWithHistory()
		{
			// With the last argument set to 1 the reply carries history; with 0, as in the card
			// lookup, History is null.
			var byPhone = _users.GetUserInfo(Phone(Anna), 10, 1).Data;
			// The card number equals the OriginUserId from the phone lookup and must lead to the
			// same user id.
			var byCard = _users.GetUserInfo(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, "1000000001"), 10, 0).Data;

			Assert.Equal(ResponceStatus.Ok, byPhone.Status);
			Assert.Equal("1000000001", byPhone.OriginUserId);
			Assert.Equal(new DateTime(1990, 5, 1), byPhone.BirthDate);
			Assert.True(byPhone.Points.Confirmed >= 0);
			Assert.NotNull(byPhone.History);
			Assert.Equal(byPhone.Id, byCard.Id);
			Assert.Null(byCard.History);
		}

		[Fact]
		public void GetUserInfo_UnknownGuest_MatchesEveryNotFoundName()
		{
			// An unknown phone and an unknown card both report StatusCode NotFound, together with
			// status Error.
			var data = _users.GetUserInfo(Phone(NewPhone()), 10, 1).Data;
			var byCard = _users.GetUserInfo(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, "no-such-card"), 10, 1).Data;

			Assert.True(data.Status.Equals(ResponceStatus.Error));
			Assert.NotEqual(ResponceStatus.Ok, data.Status);
			Assert.Equal(ResponceStatusCode.NotFound, data.StatusCode);
			Assert.Equal(ResponceStatusCode.NotFound, byCard.StatusCode);
		}

		[Fact]
		public void CreateUser_RegistersGuest_AndRefusesTakenPhone()
		{
			var phone = NewPhone();
			// A null card and a null email are passed alongside real values, with the birthday as
			// a nullable DateTime.
			var created = _users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone }, { UserIdParam.Magnetic, null } },
				new Dictionary<CreateUserParam, object>
				{
					{ CreateUserParam.Firstname, "Вера" }, { CreateUserParam.Birthday, (DateTime?)new DateTime(2000, 2, 3) },
					{ CreateUserParam.Gender, Gender.Female }, { CreateUserParam.Email, null }
				}).Data;
			// Registering the same phone again is refused.
			var again = _users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null).Data;
			var found = _users.GetUserInfo(Phone(phone), 10, 1).Data;

			Assert.Equal(ResponceStatus.Ok, created.Status);
			Assert.Equal(ResponceStatus.Error, again.Status);
			Assert.Equal("Вера", found.FirstName);
			Assert.Equal(new DateTime(2000, 2, 3), found.BirthDate);
			// A new guest starts with 100 confirmed points and a single registration entry.
			Assert.Equal(100, found.Points.Confirmed);
			Assert.Equal("registration", found.History.Single().Action);
		}

		[Fact]
		public void MergeUsers_MovesNewCardToPhoneAccount()
		{
			var phone = NewPhone();
			var card = "C" + phone;
			_users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);
			// The card is registered as a separate guest, so it also gets 100 points.
			Assert.Equal(ResponceStatus.Ok, _users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Magnetic, card } }, null).Data.Status);

			// Merging the card account into the phone account adds the balances, 100 + 100 = 200,
			// and afterwards the card resolves to the phone.
			var merged = _users.MergeUsers(new KeyValuePair<FromUserParam, object>(FromUserParam.Magnetic, card),
				new KeyValuePair<ToUserParam, object>(ToUserParam.Phone, phone)).Data;
			var byCard = _users.GetUserInfo(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card), 10, 0).Data;

			Assert.Equal(ResponceStatus.Ok, merged.Status);
			Assert.Equal(phone, byCard.Phone);
			Assert.Equal(200, byCard.Points.Confirmed);
		}

		[Fact]
		public void UpdateUser_ChangesProfile()
		{
			var phone = NewPhone();
			_users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);

			// Birthday is sent as a text date and gender as a nullable enum.
			var updated = _users.UpdateUser(Phone(phone), new Dictionary<UpdateUserParam, object>
			{
				{ UpdateUserParam.Firstname, "Глеб" }, { UpdateUserParam.Middlename, "Ильич" }, { UpdateUserParam.Birthday, "1985-12-31" },
				{ UpdateUserParam.Gender, (Gender?)Gender.Male }
			}).Data;

			Assert.Equal(ResponceStatus.Ok, updated.Status);
			Assert.Equal(phone, updated.Phone);
			var found = _users.GetUserInfo(Phone(phone), 10, 0).Data;
			Assert.Equal("Ильич", found.MiddleName);
			Assert.Equal(new DateTime(1985, 12, 31), found.BirthDate);
		}

		[Fact]
		public void Tags_AreAddedListedAndRemoved()
		{
			var phone = NewPhone();
			_users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);

			var added = _users.AddUserTags(Phone(phone), new AddTagsParams { CashierId = Guid.NewGuid(), CashierName = "Кассир" }, new List<string> { "VIP", "Веган" });
			// Asking for VIP and Студент returns only VIP, because Студент was never added.
			var listed = _users.GetUserTags(Phone(phone), new List<string> { "VIP", "Студент" }).Data;
			_users.RemoveUserTags(Phone(phone), new List<string> { "VIP" });
			// With null tag names all of the guest's tags come back; after VIP is removed only
			// Веган is left.
			var left = _users.GetUserTags(Phone(phone), null).Data;

			Assert.Equal(ResponceStatus.Ok, added.Data.Status);
			Assert.Equal(new[] { "VIP" }, listed.Events.Where(e => e.Kind == "flag" && e.IsChainsEvent && e.IsCampaignsEvent).Select(e => e.Name));
			Assert.Equal(new[] { "Веган" }, left.Events.Select(e => e.Name));
		}

		[Fact]
		public void TagCategories_GiveTagsOfCategory()
		{
			var categories = _users.GetCategoriesList();
			// Single throws unless exactly one category is named Visible.
			var visible = categories.Data.Data.Single(c => c.Name == "Visible");
			var tags = _users.GetCategoryTags(visible.Id).Data;

			Assert.True(categories.IsSuccessful);
			Assert.Equal(ResponceStatus.Ok, tags.Status);
			Assert.Contains(tags.Data, t => t.Name == "VIP" && !t.IsCategory);
			// An unknown category id gives body status Error.
			Assert.Equal(ResponceStatus.Error, _users.GetCategoryTags("no-such").Data.Status);
		}

		[Fact]
		public void CustomVar_IsSetAndDeletedOnce()
		{
			var phone = NewPhone();
			_users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);

			Assert.Equal(ResponceStatus.Ok, _users.AddCustomVar(Phone(phone), "check-in start", "2026-01-01T10:00:00").Data.Status);
			Assert.Equal(ResponceStatus.Ok, _users.DeleteCustomVar(Phone(phone), "check-in start").Data.Status);
			// A custom variable can be deleted once; the second delete is an error.
			Assert.Equal(ResponceStatus.Error, _users.DeleteCustomVar(Phone(phone), "check-in start").Data.Status);
		}

		[Fact]
		public void UserAttributes_GiveSkus()
		{
			var result = _users.GetUserAttributes(Phone(Anna)).Data.Result;

			// GetSkus reads the sku list held in an attribute value, keeping its order.
			Assert.Equal(new[] { "CAKE", "TEA" }, result.RecommendedDish[0].Value.GetSkus());
			Assert.Equal(new[] { "COFFEE" }, result.BonusDish[0].Value.GetSkus());
		}

		[Fact]
		public void MarketingActions_HidePersonalActionsOfOthers()
		{
			var all = _users.GetMarketingActions().Data;
			// The guest at 79990000002 sees no personal actions, while the guest held in Anna sees
			// one carrying the Personal attribute.
			var boris = _users.GetMarketingActions(Phone("79990000002")).Data;
			var anna = _users.GetMarketingActions(Phone(Anna)).Data;

			Assert.Equal(ResponceStatus.Ok, all.Status);
			Assert.Contains(all.MarketingActionItems, a => a.Attributes.TryGetValue("Image", out var image) && image.Length > 0);
			Assert.DoesNotContain(boris.MarketingActionItems, a => a.Attributes.ContainsKey("Personal"));
			Assert.Contains(anna.MarketingActionItems, a => a.Status == 2 && a.Attributes.ContainsKey("Personal"));
		}

		[Fact]
		public void Client_WhenServerUnreachable_GivesStatusCodeZero()
		{
			// Every request to this dead address fails to connect.
			var dead = _server.Config("https://localhost:1");

			var info = new UserClient(dead, new SailPlayEndpointStateService()).GetUserInfo(Phone(Anna), 2, 0);
			var login = new LoginClient(dead).Login();

			// A connection failure shows up as HTTP status 0 with no parsed data, rather than as
			// an exception.
			Assert.Equal(0, (int)info.StatusCode);
			Assert.Null(info.Data);
			Assert.False(login.IsSuccessStatusCode);
			Assert.Equal(0, (int)login.StatusCode);
		}
	}
}

/*
 * Checks the smaller SailPlay clients (basket and SMS sender), the Toppen SMS client and the
 * payload client against the shared local server. SMS codes are read back from the server's
 * _stand/sms endpoint. That lets the tests compare a sent code with what the client reported, and
 * submit the right code for verification.
 */
using System;
using System.Linq;
using System.Net;
using Clients.Payload.Client;
using Clients.Payload.Enums;
using Clients.Payload.Models;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Services;
using Clients.Toppen.Clients;
using Newtonsoft.Json.Linq;
using RestSharp;
using Xunit;

namespace Plugin.Tests.Clients
{
	[Collection(SailPlayServerCollection.Name)]
	public class ServicesClientTests
	{
		private readonly SailPlayServerFixture _server;

		public ServicesClientTests(SailPlayServerFixture server) => _server = server;

		/// <summary>
		/// Asks the server for the messages sent to the phone and returns the last space-separated
		/// word of the latest one, which the tests treat as the code.
		/// </summary>
		private string LastSmsCode(string phone)
		{
			using var client = new RestClient(_server.Url);
			var messages = JObject.Parse(client.Execute(new RestRequest("_stand/sms").AddQueryParameter("phone", phone)).Content)["messages"];
			return messages.Last().ToString().Split(' ').Last();
		}

		[Fact]
		public void Basket_DepartmentsCategoriesAndProducts()
		{
			var basket = new BasketClient(_server.Config(), new SailPlayEndpointStateService());
			// A fresh GUID-based sku makes the first AddCategory succeed and the second one run
			// into the existing category.
			var sku = "G-" + Guid.NewGuid().ToString("N");

			var departments = basket.GetDepartments().Data;
			var added = basket.AddCategory("Пицца", sku, null);
			var repeated = basket.AddCategory("Пицца", sku, null);
			var edited = basket.EditCategory("Пиццы", sku, null);
			var product = basket.AddProduct("Маргарита", "P-" + sku, sku);
			// A product pointing at a category that does not exist is rejected.
			var orphan = basket.AddProduct("Маргарита", "P2-" + sku, "no-such-category");

			Assert.Equal(ResponceStatus.Ok, departments.Status);
			Assert.Equal("Демо", departments.Departments.Single(d => d.Id == "1001").Attributes.Single(a => a.AttributeName == "brand").AttributeValue);
			Assert.Contains("\"status\":\"ok\"", added.Content);
			Assert.Contains("already exist", repeated.Content);
			Assert.Contains("\"status\":\"ok\"", edited.Content);
			Assert.Contains("\"status\":\"ok\"", product.Content);
			Assert.Contains("\"status\":\"error\"", orphan.Content);
		}

		[Fact]
		public void SailPlaySms_ReturnsTheSentCode()
		{
			var phone = UserClientTests.NewPhone();

			var response = new SenderClient(_server.Config(), new SailPlayEndpointStateService()).SendSmsCode(phone);

			Assert.True(response.IsSuccessful);
			Assert.Equal(ResponceStatus.Ok, response.Data.Status);
			// The code the client reported must equal the last code the server recorded for that
			// phone.
			Assert.Equal(LastSmsCode(phone), response.Data.SmsCode);
		}

		[Fact]
		public void ToppenSms_SendsAndVerifiesCodeOnce()
		{
			var toppen = new ToppenClient(_server.Toppen());
			var phone = UserClientTests.NewPhone();

			// An invalid phone is rejected with 400 and a non-empty body.
			var badPhone = toppen.SendSmsCode("123", "RU");
			var sent = toppen.SendSmsCode(phone, "RU");
			// A wrong code gives 400 with the error text and the right code gives 204. Reusing the
			// right code afterwards gives 400 again, so a code can be verified only once.
			var wrong = toppen.VerifyCode(phone, "000000");
			var right = toppen.VerifyCode(phone, LastSmsCode(phone));
			var again = toppen.VerifyCode(phone, LastSmsCode(phone));

			Assert.Equal(HttpStatusCode.BadRequest, badPhone.StatusCode);
			Assert.NotEmpty(badPhone.Content);
			Assert.Equal(HttpStatusCode.Created, sent.StatusCode);
			Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
			Assert.Contains("Неверный код", wrong.Content);
			Assert.Equal(HttpStatusCode.NoContent, right.StatusCode);
			Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
		}

		[Fact]
		public void Payload_StoresAndReadsOrderPayload()
		{
			var payloads = new PayloadClient(_server.Toppen());
			// The key is the prefix 0001 followed by 8 hex characters from a GUID, so it is unique
			// per run.
			var key = "0001" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var model = new SetPayloadModel { Expiration = 1200, Payload = new OrderPayload { StoreDepartmentId = "1001", OrderId = Guid.NewGuid() } };

			var set = payloads.SetInfoAsync(key, model, timeout: 10).GetAwaiter().GetResult();
			var read = payloads.GetInfoAsync(key, 10).GetAwaiter().GetResult();
			var missing = payloads.GetInfoAsync("no-such-key", 10).GetAwaiter().GetResult();
			// With an unreachable payload server, GetInfoAsync returns null rather than a result
			// carrying a status.
			var unreachable = new PayloadClient(_server.Toppen("https://localhost:1")).GetInfoAsync(key, 2).GetAwaiter().GetResult();

			Assert.True(set.IsSuccessful);
			Assert.Equal("1001", (string)read.Payload["store_department_id"]);
			// An unknown key gives status NotFound and a null payload.
			Assert.Equal(PayloadStatus.NotFound, missing.Status);
			Assert.Null(missing.Payload);
			Assert.Null(unreachable);
		}
	}
}

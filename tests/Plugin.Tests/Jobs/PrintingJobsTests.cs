using System.Linq;
using System.Threading;
using Autofac;
using Clients.Payload.Interfaces;
using Newtonsoft.Json.Linq;
using Plugin.Tests.Clients;
using Xunit;

namespace Plugin.Tests.Jobs
{
	/// <summary>Печать (D1–D3) через плагин, запущенный EntryPoint, против замены SailPlay.</summary>
	[Collection(SailPlayServerCollection.Name)]
	public sealed class PrintingJobsTests
	{
		private readonly SailPlayServerFixture _server;

		public PrintingJobsTests(SailPlayServerFixture server) => _server = server;

		[Fact]
		public void D1_BillOfGuestGetsLoyaltyBlock()
		{
			using var run = new PluginRun(_server);
			var order = PaymentJobsTests.Order(run, PaymentJobsTests.NewGuest(run), 50);
			run.Host.NavigateToPayment(order);

			run.Host.PrintBill(order);

			var bill = run.Host.Printed.Last();
			Assert.Contains("<pair left=\"Будет накоплено бонусов:\" right=\"42\" />", bill);
			Assert.Contains("<pair left=\"Будет списано бонусов:\" right=\"50\" />", bill);
			Assert.Contains("<pair left=\"Скидка SailPlay:\" right=\"100.0\" />", bill);
			Assert.Contains("<pair left=\"ИТОГО с учетом программы лояльности:\" right=\"850.0\" />", bill);
			Assert.Equal("True", order.ExternalData["IsClosing"].Value);
		}

		[Fact]
		public void D1_BillWithoutGuestGetsSelfCheckinQrAndPayload()
		{
			using var run = new PluginRun(_server, c => c["SelfCheckinQrTemplate"] = "https://checkin.example/{checkin_code}");
			var order = PaymentJobsTests.Order(run, null);

			run.Host.PrintBill(order);

			var bill = run.Host.Printed.Last();
			var key = "0001" + order.Number.ToString().PadLeft(4, '0');
			Assert.Contains($">https://checkin.example/{key}</qrcode>", bill);
			Assert.Contains($"<center>{key.Insert(4, "#")}</center>", bill);
			// Плагин кладёт данные заказа в хранилище не дожидаясь ответа.
			JObject payload = null;
			for (var i = 0; i < 50 && payload == null; i++, Thread.Sleep(100))
				payload = run.Container.Resolve<IPayloadClient>().GetInfoAsync(key, 10).GetAwaiter().GetResult().Payload;
			Assert.Equal(order.Id.ToString(), (string)payload["iiko_order_id"]);
		}

		[Fact]
		public void D2_FiscalChequeGetsLoyaltyBlockWhenEnabled()
		{
			using var run = new PluginRun(_server, c => c["PrintAdditionalInformation"] = true);
			var order = PaymentJobsTests.Order(run, PaymentJobsTests.NewGuest(run), 50);
			run.Host.NavigateToPayment(order);

			run.Host.PayAndClose(order);

			var block = run.Host.Printed.Last();
			Assert.Contains("<left>Применена скидка 10% по промокоду</left>", block);
			Assert.Contains("<pair left=\"Списано бонусов:\" right=\"-50\" />", block);
			Assert.Contains("<pair left=\"Итого скидка:\" right=\"-150.00\" />", block);
			Assert.Contains("<pair left=\"Накоплено бонусов:\" right=\"42\" />", block);
		}

		[Fact]
		public void D2_FiscalChequeHasNoBlockByDefault()
		{
			using var run = new PluginRun(_server);
			var order = PaymentJobsTests.Order(run, PaymentJobsTests.NewGuest(run));

			run.Host.PayAndClose(order);

			Assert.StartsWith("ЧЕК", run.Host.Printed.Last());
		}
	}
}

/*
 * Runs a minimal plugin through the whole entry-point lifecycle on a FrontHost. Start must build
 * the Autofac container, create the types marked Precreation, and expose the payment processor,
 * terminal tasks and diagnostics, and dispose must release all of it. TinyPlugin supplies the
 * registration and the stop hook, and TinyConstants supplies fixed constants. TinyEntryPoint binds
 * both to EntryPointWpfV8 with an empty logger configuration. Static fields on TinyPlugin and
 * TinyHandler let the test see what happened inside the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using Plugin.Sdk;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Host;
using Resto.Front.Api.UI;
using Serilog;
using Splat;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;
using TerminalMonitoring.Sdk.Services;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Services;
using Xunit;
using PluginContext = Plugin.App.PluginContext;

namespace Plugin.Tests.Sdk
{
	public sealed class TinyPlugin : Plugin.Sdk.Interfaces.IFrontPlugin
	{
		/// <summary>
		/// Static, so it counts stops across every start in the process. The test therefore
		/// compares against the value read just before dispose, not against zero.
		/// </summary>
		public static int Stops;
		public Dictionary<string, string> GetTags(IComponentContext context) => new Dictionary<string, string>();
		/// <summary>
		/// Registered as a single instance. The test also expects it to be reachable through
		/// Splat's Locator after start.
		/// </summary>
		public void Configuration(ContainerBuilder builder) => builder.RegisterType<TinyDependency>().AsSelf().SingleInstance();
		/// <summary>
		/// Called by the host on dispose. The test expects exactly one call per dispose.
		/// </summary>
		public void Stop(IContainer container) => Stops++;
	}

	public sealed class TinyDependency
	{
	}

	public sealed class TinyConstants : IGeneralConstantsService
	{
		public string SentryDsn => "";
		public string ReleaseType => "test";
		public int ConectionInterval => 60;
		public int PluginLicenseModuleId => 1;
		public string IikoUserPin => "1111";
		public string ReleaseVersion => "1";
		public string ComponentKey => "tiny";
		public string ComponentToken => "";
		public bool MqConnection => false;
	}

	public sealed class TinyEntryPoint : EntryPointWpfV8<TinyPlugin, TinyConstants>
	{
		protected override LoggerConfiguration GetLoggerConfiguration() => new LoggerConfiguration();
	}

	[Precreation]
	public sealed class TinyHandler : IEventsHandler
	{
		/// <summary>
		/// Set by the constructor so the test can compare the instance the host precreated with the
		/// one the container resolves.
		/// </summary>
		public static TinyHandler Last;
		private readonly IDisposable _subscription;

		public TinyHandler(ITerminalService terminalService, TinyDependency dependency, IOperationService operations)
		{
			// Answers each "ping" task with "pong " plus its payload. The test posts the JSON
			// string x and expects the stored result to be the JSON string pong x.
			_subscription = terminalService.SubscribeTaskCreated<string>("ping", task => terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Completed, "pong " + task.Payload));
			Last = this;
		}

		public bool Disposed { get; private set; }

		public void Dispose()
		{
			// Ends the task subscription before marking the handler disposed, and the test checks
			// that mark after host.Dispose.
			_subscription.Dispose();
			Disposed = true;
		}
	}

	public interface ITinyDiagnostics
	{
		IEnumerable<DiagnosticItem> GetDiagnosticItems();
	}

	public sealed class TinyDiagnosticService : ITinyDiagnostics
	{
		private readonly IDiagnosticItemProcessingService _processing;

		public TinyDiagnosticService(IDiagnosticItemProcessingService processing) => _processing = processing;

		public IEnumerable<DiagnosticItem> GetDiagnosticItems()
		{
			var item = new DiagnosticItem { DiagnosticKey = "tiny", Success = true };
			// The item passes through the processing service before it is returned. The test
			// expects TerminalMonitor.Collect to yield exactly this one item.
			_processing.AcceptModel(item);
			return new[] { item };
		}
	}

	[Precreation]
	public sealed class TinyProcessor : IPaymentProcessor
	{
		/// <summary>
		/// The test expects the host's PaymentProcessors to list this processor under this same
		/// key, and to be empty again after dispose.
		/// </summary>
		public string PaymentSystemKey => "tiny_points";
		public string PaymentSystemName => "Tiny";
		public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
		public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;
		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
		public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;
		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) { }
	}

	/// <summary>
	/// xUnit runs tests in one collection one at a time. This matters because
	/// PluginContext.Container and the Tiny static fields are shared.
	/// </summary>
	[Collection("PluginContext")]
	public class EntryPointTests
	{
		[Fact]
		public void StartBuildsContainerCreatesPrecreatedAndStopReleasesAll()
		{
			// A fresh temporary directory keeps each run's configuration files apart.
			var host = new FrontHost { ConfigsDirectory = Path.Combine(Path.GetTempPath(), "sdk-start-" + Guid.NewGuid().ToString("N")) };
			host.Start(() => new TinyEntryPoint());
			var container = PluginContext.Container;
			var handler = TinyHandler.Last;

			// Resolving the same instance shows that the precreated handler is the container's
			// shared one, not a second copy.
			Assert.Same(container.Resolve<TinyHandler>(), handler);
			Assert.True(host.PaymentProcessors.ContainsKey("tiny_points"));
			Assert.NotNull(Locator.Current.GetService<TinyDependency>());

			var terminal = container.Resolve<LocalTerminalService>();
			var taskId = terminal.PostTask("ping", "\"x\"");
			Assert.Equal("\"pong x\"", terminal.GetTaskResult(taskId).Result);

			var diagnostics = container.Resolve<TerminalMonitor>().Collect();
			Assert.Equal("tiny", Assert.Single(diagnostics).DiagnosticKey);

			// Read just before dispose so that earlier starts in the same process don't affect the
			// expected count.
			var stops = TinyPlugin.Stops;
			host.Dispose();

			Assert.True(handler.Disposed);
			Assert.Equal(stops + 1, TinyPlugin.Stops);
			Assert.Empty(host.PaymentProcessors);
			// Dispose must also clear the static container so that a later start begins empty.
			Assert.Null(PluginContext.Container);
		}
	}
}

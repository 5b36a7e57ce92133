/*
 * Tests the typed wrappers for registering and calling external operations on a FrontHost's
 * operation service. The last flag of CallExternalOperation decides how a missing or failing
 * operation reaches the caller: false returns the type's default value and true throws. A
 * registration lives until it is disposed.
 */
using System;
using Plugin.Sdk.Extensions.Operations;
using Resto.Front.Api.Host;
using Serilog;
using Xunit;

namespace Plugin.Tests.Sdk
{
	public class ExternalOperationTests
	{
		private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

		[Fact]
		public void TypedOperationRoundTripAndRegistrationState()
		{
			var host = new FrontHost();
			var os = host.Operations;
			// The handler gets the typed request as x.request, so a Guid id comes back as "order "
			// followed by that id.
			var registration = os.RegisterExternalOperation<Guid, string>("Svc", "Echo", x => "order " + x.request, Logger, true);

			Assert.True(os.IsOperationRegistered(1, "Svc", "Echo", false));
			var id = Guid.NewGuid();
			Assert.Equal("order " + id, os.CallExternalOperation<Guid, string>(1, "Svc", "Echo", id, Logger, true));

			// Disposing the registration removes the operation, and both call modes are then
			// checked against the missing operation.
			registration.Dispose();
			Assert.False(os.IsOperationRegistered(1, "Svc", "Echo", false));
			Assert.Null(os.CallExternalOperation<Guid, string>(1, "Svc", "Echo", id, Logger, false));
			Assert.ThrowsAny<Exception>(() => os.CallExternalOperation<Guid, string>(1, "Svc", "Echo", id, Logger, true));
		}

		[Fact]
		public void HandlerErrorReachesCallerAsErrorOrDefault()
		{
			var host = new FrontHost();
			var os = host.Operations;
			using (os.RegisterExternalOperation<int, int>("Svc", "Fail", x => throw new InvalidOperationException("нет"), Logger, false))
			{
				// With the flag false, the handler's exception turns into default(int), which is
				// 0.
				Assert.Equal(0, os.CallExternalOperation<int, int>(1, "Svc", "Fail", 5, Logger, false));
				// With the flag true, the handler's own exception type and message pass through
				// unchanged.
				var error = Assert.Throws<InvalidOperationException>(() => os.CallExternalOperation<int, int>(1, "Svc", "Fail", 5, Logger, true));
				Assert.Equal("нет", error.Message);
			}
		}
	}
}

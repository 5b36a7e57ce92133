/*
 * Exercises the external-data services over an in-memory FrontHost order. The first test shows
 * that ExternalDataService with file caching keeps a copy in the configs directory. That copy
 * still answers after the order itself lost the value, even from a new instance without
 * credentials. The second test shows that SafeExternalDataService reports failures as false or
 * null instead of throwing.
 */
using System;
using System.IO;
using Plugin.Sdk.Models;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Host;
using Serilog;
using Xunit;

namespace Plugin.Tests.Sdk
{
	public class ExternalDataTests
	{
		private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

		[Fact]
		public void FileCopyAnswersWhenOrderLostTheValue()
		{
			var host = new FrontHost();
			var order = host.CreateOrder();
			var info = new GeneralTerminalInfo { ConfigsDirectoryPath = Path.Combine(Path.GetTempPath(), "sdk-ext-" + Guid.NewGuid().ToString("N")) };
			var service = new ExternalDataService(host.Operations, () => host.Operations.GetCredentials(), info, Logger)
			{
				DefaultExternalDataCacheOptions = new ExternalDataCacheOptions { CacheType = CacheType.File, IsPublic = true }
			};

			Assert.True(service.SetOrderExternalData("k", "v", order));
			Assert.Equal("v", host.Operations.TryGetOrderExternalDataByKey(order, "k"));

			// Removed through the host directly, bypassing the service, so only the file copy
			// remains.
			host.Operations.DeleteOrderExternalData("k", order, null);
			// Same directory, but null credentials and default cache options. The value still
			// comes from the file written above.
			var restarted = new ExternalDataService(host.Operations, () => null, info, Logger);
			Assert.Equal("v", restarted.TryGetOrderExternalData("k", order));

			// Deleting through the service must remove the file copy as well, since the order no
			// longer holds the key.
			Assert.True(restarted.DeleteOrderExternalData("k", order));
			Assert.Null(restarted.TryGetOrderExternalData("k", order));
		}

		[Fact]
		public void SafeServiceWritesDeletesAndSwallowsErrors()
		{
			var host = new FrontHost();
			var order = host.CreateOrder();
			var service = new SafeExternalDataService(host.Operations, () => host.Operations.GetCredentials(), Logger);

			Assert.True(service.SafeSetExternalData("k", "v", order, true));
			Assert.Equal("v", service.SafeGetExternalData("k", order));
			// Setting null deletes the value, so the following read gives null.
			Assert.True(service.SafeSetExternalData("k", null, order, withResend: true));
			Assert.Null(service.SafeGetExternalData("k", order));

			// This order belongs to another host and is unknown to this service's operations. The
			// write therefore fails with false rather than an exception.
			var foreign = new FrontHost().CreateOrder();
			Assert.False(service.SafeSetExternalData("k", "v", foreign, withResend: true));
			Assert.Null(service.SafeGetExternalData("k", foreign));
		}
	}
}

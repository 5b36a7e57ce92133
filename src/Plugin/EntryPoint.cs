/*
 * The entry point the front host loads for this plugin, tied to a license module id. It gives an
 * empty Serilog configuration and leaves container setup to the SDK base class.
 */
using System.Reflection;
using Autofac;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.Sdk;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Attributes;
using Serilog;

namespace Plugin
{
	[PluginLicenseModuleId(21016318)]
	sealed public class EntryPoint : EntryPointWpfV8<FrontPlugin, GeneralConstantsService>
	{
		protected override LoggerConfiguration GetLoggerConfiguration()
		{
			return new LoggerConfiguration();
		}

		public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
		{
			return base.PreBuild(builder, assembly);
		}
	}
}

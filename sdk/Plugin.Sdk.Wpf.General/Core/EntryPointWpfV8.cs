/*
 * Starts and stops a plugin inside iiko Front. The constructor builds one Autofac container from
 * host services, the logger, constants, terminal services, the WPF module, convention
 * registrations of the plugin assembly and the plugin's own Configuration. It then publishes the
 * container to App.PluginContext and Splat, creates [Precreation] classes, and feeds plugin
 * interfaces exposing GetDiagnosticItems to the terminal monitor. Payment and cheque-task
 * registrations made in iiko are collected in _registrations, so Dispose can undo them before the
 * container is disposed. A startup failure is logged, whatever was built is released, and the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Autofac;
using Awesome.Worker.Base;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.DTOs.Sentry;
using Plugin.Sdk.Enums;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Serilog;
using Serilog.Core;
using IDependencyResolver = Splat.IDependencyResolver;
using Locator = Splat.Locator;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;
using TerminalMonitoring.Sdk.Services;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Services;

namespace Plugin.Sdk
{
	/// <summary>
	/// Старт плагина iiko Front V8. iiko задаёт Resto.Front.Api.PluginContext и создаёт наследника: конструктор
	/// собирает контейнер (сервисы iiko, журнал, постоянные, терминальный сервис, WPF-часть SDK, классы плагина по соглашениям,
	/// <see cref="PreBuild"/>, <c>TPlugin.Configuration</c>), создаёт классы с [Precreation] и регистрирует в iiko
	/// платёжные системы и обработчик кассовых заданий. Dispose вызывает <c>TPlugin.Stop</c> и освобождает всё.
	/// </summary>
	public abstract class EntryPointWpfV8<TPlugin, TConstants> : Resto.Front.Api.IFrontPlugin
		where TPlugin : Interfaces.IFrontPlugin, new()
		where TConstants : class, IGeneralConstantsService, new()
	{
		private readonly TPlugin _plugin = new TPlugin();
		private readonly CompositeDisposable _registrations = new CompositeDisposable();
		private readonly IDependencyResolver _previousLocator;
		private readonly Logger _rootLogger;
		private readonly IContainer _container;
		private readonly ILogger _logger;

		/// <summary>Запустить плагин.</summary>
		protected EntryPointWpfV8()
		{
			// The convention scan, precreation and diagnostics lookup all work on the assembly of
			// TPlugin, not on the SDK's own assembly.
			var assembly = typeof(TPlugin).Assembly;
			var constants = new TConstants();
			var operations = Resto.Front.Api.PluginContext.Operations;
			// The configs directory is read once here and reaches the file-backed services through
			// GeneralTerminalInfo.
			var terminalInfo = new GeneralTerminalInfo { ConfigsDirectoryPath = Resto.Front.Api.PluginContext.Integration.GetConfigsDirectoryPath() };
			OperationServiceExtensions.MessageSource = assembly.GetName().Name;
			// Created before the try block, so a failure while building the container can still be
			// logged. It writes to the subclass's configured sinks plus the iiko log.
			_rootLogger = GetLoggerConfiguration().WriteTo.Sink(new IikoLogSink()).CreateLogger();
			try
			{
				var builder = new ContainerBuilder();
				// ExternallyOwned stops the container from disposing these host objects when
				// Dispose disposes the container.
				builder.RegisterInstance(operations).As<IOperationService>().ExternallyOwned();
				builder.RegisterInstance(Resto.Front.Api.PluginContext.Notifications).As<INotificationService>().ExternallyOwned();
				builder.RegisterInstance(Resto.Front.Api.PluginContext.Integration).As<IPluginIntegrationService>().ExternallyOwned();
				// This is not a single instance, so each resolve calls GetCredentials again.
				builder.Register(c => c.Resolve<IOperationService>().GetCredentials()).As<ICredentials>();
				builder.RegisterInstance(constants).As<IGeneralConstantsService>().ExternallyOwned();
				builder.RegisterInstance(terminalInfo);
				// A lazily created singleton. Its factory calls the plugin's GetTags with the
				// container's context, so the tags can depend on other registrations.
				builder.Register(c => CreateLogger(constants, c)).As<ILogger>().SingleInstance();
				// One instance serves all three types, so ITerminalService and
				// ITerminalServiceConfiguration, which DeviceService reads, share one config file.
				builder.RegisterInstance(new LocalTerminalService(Path.Combine(terminalInfo.ConfigsDirectoryPath, LocalTerminalService.FileName)))
					.As<ITerminalService>().As<ITerminalServiceConfiguration>().AsSelf();
				// Also registered as itself, so AddDiagnosticSources can resolve the concrete
				// TerminalMonitor.
				builder.RegisterType<TerminalMonitor>().As<IDiagnosticItemProcessingService>().AsSelf().SingleInstance();
				builder.RegisterType<SafeExternalDataService>().As<ISafeExternalDataService>().SingleInstance();
				builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
				builder.RegisterType<LocalCacheService>().As<ILocalCacheService>().SingleInstance();
				builder.RegisterType<AssortmentService>().As<IAssortmentService>().SingleInstance();
				builder.RegisterType<DeviceService>().As<IDeviceService>().SingleInstance();
				builder.RegisterModule(new WpfModule());
				// Convention registrations come before the plugin's Configuration, so a plugin
				// registration for the same service is added later and becomes Autofac's default.
				PreBuild(builder, assembly);
				_plugin.Configuration(builder);
				_container = builder.Build();

				// Published only after Build succeeds. Dispose clears it only if it still points
				// at this container.
				App.PluginContext.Container = _container;
				_previousLocator = Locator.GetLocator();
				// The previous locator is kept so Dispose can restore it, and so Splat lookups the
				// container cannot answer still reach it.
				Locator.SetLocator(new AutofacSplatResolver(_container, _previousLocator));
				_logger = _container.Resolve<ILogger>();
				// Runs after the locator switch, so constructors that resolve through Splat
				// already see the container.
				Precreate(assembly, operations);
				AddDiagnosticSources(assembly);
				_logger.Information("Плагин {Plugin} {Version} запущен", assembly.GetName().Name, constants.ReleaseVersion);
			}
			catch (Exception e)
			{
				// _logger may not exist yet at this point, so the untagged root logger is used.
				_rootLogger.Fatal(e, "Плагин не запустился: {ErMsg}", e.Message);
				// Dispose copes with partial setup, because it checks the container and the
				// previous locator for null.
				Dispose();
				throw;
			}
		}

		/// <summary>Настройка журнала плагина (SDK добавляет приёмник журнала iiko).</summary>
		protected abstract LoggerConfiguration GetLoggerConfiguration();

		/// <summary>
		/// Регистрации классов сборки плагина по соглашениям: [Precreation], обработчики, воркеры и процессоры — сами собой,
		/// один экземпляр; *Service — своими интерфейсами и абстрактной базой (RemoteConfigurationService&lt;T&gt;, ResourceService),
		/// один экземпляр; *ViewModel — сами собой; представления — как IViewFor&lt;T&gt;. Типы, которые не загружаются, пропускаются.
		/// </summary>
		public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
		{
			// Subclasses can override this, call the base method, and add their own registrations
			// to the same builder.
			RegisterByConvention(builder, LoadableTypes(assembly));
			return builder;
		}

		/// <summary>Остановить плагин: <c>TPlugin.Stop</c>, снятие регистраций в iiko, освобождение контейнера.</summary>
		public void Dispose()
		{
			// Stop runs only when the container was built. Its failure is logged, so the rest of
			// the cleanup still happens.
			if (_container != null)
			{
				try
				{
					_plugin.Stop(_container);
				}
				catch (Exception e)
				{
					_logger?.Error(e, "Ошибка остановки плагина: {ErMsg}", e.Message);
				}
			}
			// iiko registrations are removed before the container disposes the processors they
			// refer to.
			_registrations.Dispose();
			_container?.Dispose();
			// Cleared only while it still refers to this container, so a container published
			// afterwards by other code stays in place.
			if (ReferenceEquals(App.PluginContext.Container, _container))
			{
				App.PluginContext.Container = null;
			}
			if (_previousLocator != null)
			{
				Locator.SetLocator(_previousLocator);
			}
			_rootLogger?.Dispose();
		}

		private ILogger CreateLogger(IGeneralConstantsService constants, IComponentContext context)
		{
			// The constants' tags are put first in SentryTags, and a plugin tag with the same key
			// overwrites them there. Each resulting key becomes one structured property.
			ILogger logger = _rootLogger;
			foreach (var tag in SentryTags.From(constants, _plugin.GetTags(context)).Values)
			{
				logger = logger.ForContext(tag.Key, tag.Value);
			}
			return logger;
		}

		private void Precreate(Assembly assembly, IOperationService operations)
		{
			// Safe returns false for a type whose attributes cannot be loaded, so that type is
			// skipped instead of aborting startup.
			foreach (var type in LoadableTypes(assembly).Where(t => Safe(() => t.IsDefined(typeof(PrecreationAttribute), false))))
			{
				try
				{
					// PreBuild registered [Precreation] types as SingleInstance, so this creates
					// the one shared instance. A type that was not registered throws, and the
					// catch below logs it.
					var instance = _container.Resolve(type);
					var kind = KindOf(type);
					// A class that implements both interfaces is registered in iiko twice, once
					// for each role.
					if (instance is IPaymentProcessor paymentProcessor)
					{
						_registrations.Add(operations.RegisterPaymentSystem(paymentProcessor));
					}
					if (instance is IChequeTaskProcessor chequeTaskProcessor)
					{
						_registrations.Add(operations.RegisterChequeTaskProcessor(chequeTaskProcessor));
					}
					_logger.Information("Создан {Kind} {Type}", kind, type.Name);
				}
				catch (Exception e)
				{
					// A failing class is logged, and the remaining classes are still created.
					_logger.Error(e, "Не удалось создать {Type}: {ErMsg}", type.FullName, e.Message);
				}
			}
		}

		private void AddDiagnosticSources(Assembly assembly)
		{
			var monitor = _container.Resolve<TerminalMonitor>();
			// Only interfaces declared in the plugin assembly and registered in the container are
			// probed. The method is found by name and empty parameter list, not through a shared
			// interface.
			foreach (var contract in LoadableTypes(assembly).Where(t => t.IsInterface && _container.IsRegistered(t)))
			{
				var method = contract.GetMethod("GetDiagnosticItems", Type.EmptyTypes);
				if (method == null || !typeof(IEnumerable<DiagnosticItem>).IsAssignableFrom(method.ReturnType))
				{
					continue;
				}
				// The delegate resolves the contract each time the monitor calls it, instead of
				// capturing an instance now.
				monitor.AddSource(() =>
				{
					try
					{
						return (IEnumerable<DiagnosticItem>)method.Invoke(_container.Resolve(contract), null);
					}
					catch (TargetInvocationException e)
					{
						// Unwraps the reflection wrapper, so the monitor sees the original
						// exception with its stack trace. The throw after it is never reached.
						ExceptionDispatchInfo.Capture(e.InnerException).Throw();
						throw;
					}
				});
			}
		}

		private static PrecreationKind KindOf(Type type) =>
			typeof(IPaymentProcessor).IsAssignableFrom(type) ? PrecreationKind.PaymentProcessor
			: typeof(IChequeTaskProcessor).IsAssignableFrom(type) ? PrecreationKind.ChequeTaskProcessor
			: typeof(IEventsHandler).IsAssignableFrom(type) ? PrecreationKind.EventsHandler
			: typeof(BaseWorker).IsAssignableFrom(type) ? PrecreationKind.Worker
			: PrecreationKind.Other;

		private static void RegisterByConvention(ContainerBuilder builder, IEnumerable<Type> types)
		{
			// Types are handled one by one. A type can fail to load, be skipped, and leave the
			// rest unaffected.
			foreach (var type in types)
			{
				// Only top-level, concrete, non-generic classes without the CompilerGenerated
				// attribute are considered. A load failure inside Safe counts as false.
				if (!Safe(() => type.IsClass && !type.IsAbstract && !type.IsNested && !type.IsGenericTypeDefinition
					&& !type.IsDefined(typeof(CompilerGeneratedAttribute), false)))
				{
					continue;
				}
				var services = Safe(() => ServicesOf(type));
				var kind = Safe(() => (PrecreationKind?)KindOf(type));
				// Null from Safe means the interfaces, base type or kind could not be loaded, so
				// the type is skipped.
				if (services == null || kind == null)
				{
					continue;
				}
				// The branches take priority in order: precreated or role types, then ViewModel
				// names, then views, then Service names. A type matching none of them is not
				// registered. For example, a payment processor named FooService is registered only
				// as itself, not by its interfaces.
				if (type.IsDefined(typeof(PrecreationAttribute), false) || kind != PrecreationKind.Other)
				{
					builder.RegisterType(type).AsSelf().SingleInstance();
				}
				else if (type.Name.EndsWith("ViewModel", StringComparison.Ordinal))
				{
					// No SingleInstance here, so each resolve creates a new view model.
					builder.RegisterType(type).AsSelf();
				}
				else if (services.Any(IsViewFor))
				{
					// Registered only by its IViewFor<T> interfaces, with a new instance per
					// resolve, so a Splat view lookup finds it through AutofacSplatResolver.
					builder.RegisterType(type).As(services.Where(IsViewFor).ToArray());
				}
				else if (type.Name.EndsWith("Service", StringComparison.Ordinal))
				{
					// When no non-System interface and no abstract base exist, the class itself is
					// the service. For example, a FooService implementing only IDisposable is
					// registered as FooService.
					builder.RegisterType(type).As(services.Length == 0 ? new[] { type } : services).SingleInstance();
				}
			}
		}

		private static Type[] ServicesOf(Type type)
		{
			// Interfaces whose namespace starts with System, such as IDisposable, are dropped.
			// Interfaces with no namespace are kept.
			var services = type.GetInterfaces().Where(i => i.Namespace == null || !i.Namespace.StartsWith("System", StringComparison.Ordinal)).ToList();
			// Only the direct base type counts, and only when it is abstract, as with
			// RemoteConfigurationService<T>.
			if (type.BaseType != null && type.BaseType.IsAbstract)
			{
				services.Add(type.BaseType);
			}
			return services.ToArray();
		}

		private static bool IsViewFor(Type contract) => contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IViewFor<>);

		private static IEnumerable<Type> LoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// Types that failed to load appear as null entries in e.Types, and those entries
				// are filtered out.
				return e.Types.Where(t => t != null);
			}
		}

		private static T Safe<T>(Func<T> func)
		{
			try
			{
				// Only type-loading exceptions are swallowed; any other exception propagates to
				// the caller.
				return func();
			}
			catch (Exception e) when (e is TypeLoadException || e is FileNotFoundException || e is FileLoadException || e is BadImageFormatException)
			{
				// The default is false or null, and callers treat both as a reason to skip.
				return default;
			}
		}
	}
}

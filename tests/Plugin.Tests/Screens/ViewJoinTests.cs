/*
 * Checks that every screen model registered in the plugin's Autofac container has a view class
 * implementing IViewFor of that model. The registered set comes from a live ScreenRun over the
 * shared SailPlay server fixture. The viewed set is read from the entry assembly's ECMA-335
 * metadata through PEReader, so no view type is ever loaded. ViewedModels walks each type's
 * interface implementations and decodes their generic instance signatures. Name turns the handles
 * it meets into namespace-qualified names that compare with Type.FullName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Plugin.Tests.Clients;
using Plugin.Tests.Jobs;
using ReactiveUI;
using Xunit;

namespace Plugin.Tests.Screens
{
	/// <summary>Каждая модель экрана, которую плагин регистрирует для диалогов, имеет представление IViewFor своей модели (по метаданным: WPF под Mono не загружается).</summary>
	[Collection(PluginCollection.Name)]
	public sealed class ViewJoinTests
	{
		private readonly SailPlayServerFixture _server;

		public ViewJoinTests(SailPlayServerFixture server) => _server = server;

		[Fact]
		public void EveryRegisteredScreenModel_HasItsView()
		{
			using var run = new ScreenRun(_server);
			// LimitType is the concrete type each registration activates. Distinct keeps one entry
			// when the same type has several registrations.
			var models = run.Plugin.Container.ComponentRegistry.Registrations
				.Select(r => r.Activator.LimitType)
				.Where(t => typeof(IRoutableViewModel).IsAssignableFrom(t))
				.Select(t => t.FullName)
				.Distinct()
				.ToList();

			Assert.Contains("Plugin.App.Wpf.ViewModels.PrimaryUserEditorViewModel", models);
			// The exact count must be updated whenever a screen model is registered or removed.
			Assert.Equal(16, models.Count);
			// Except leaves the registered models that have no matching IViewFor, and any name
			// left fails the test.
			Assert.Empty(models.Except(ViewedModels(typeof(EntryPoint).Assembly.Location)));
		}

		/// <summary>Полные имена моделей T из интерфейсов IViewFor&lt;T&gt; классов сборки.</summary>
		private static IEnumerable<string> ViewedModels(string path)
		{
			using var pe = new PEReader(File.OpenRead(path));
			var md = pe.GetMetadataReader();
			foreach (var type in md.TypeDefinitions.Select(md.GetTypeDefinition))
			foreach (var handle in type.GetInterfaceImplementations().Select(i => md.GetInterfaceImplementation(i).Interface))
			{
				// Only constructed generic interfaces are stored as TypeSpecification, so plain
				// interface handles are skipped here.
				if (handle.Kind != HandleKind.TypeSpecification)
					continue;
				var blob = md.GetBlobReader(md.GetTypeSpecification((TypeSpecificationHandle)handle).Signature);
				if (blob.ReadSignatureTypeCode() != SignatureTypeCode.GenericTypeInstance)
					continue;
				// Skips the marker for class or value type that precedes the generic type in the
				// signature.
				blob.ReadCompressedInteger();
				// A generic name carries its arity after a backtick, so the referenced ReactiveUI
				// interface reads as ReactiveUI.IViewFor`1.
				if (Name(md, blob.ReadTypeHandle()) != "ReactiveUI.IViewFor`1")
					continue;
				// Skips the generic argument count, which is one for IViewFor`1.
				blob.ReadCompressedInteger();
				// Skips the element kind of the single argument so the next read is its type
				// handle.
				blob.ReadSignatureTypeCode();
				yield return Name(md, blob.ReadTypeHandle());
			}
		}

		/// <summary>
		/// Only definitions and references have a name here. Any other handle kind gives null,
		/// which never equals a registered model name.
		/// </summary>
		private static string Name(MetadataReader md, EntityHandle handle) => handle.Kind switch
		{
			HandleKind.TypeDefinition => md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)handle).Namespace) + "." + md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)handle).Name),
			HandleKind.TypeReference => md.GetString(md.GetTypeReference((TypeReferenceHandle)handle).Namespace) + "." + md.GetString(md.GetTypeReference((TypeReferenceHandle)handle).Name),
			_ => null
		};
	}
}

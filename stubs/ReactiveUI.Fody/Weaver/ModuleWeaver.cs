// Замена ReactiveUI.Fody: ткач, который делает сеттер каждого свойства с [Reactive] вызовом this.RaiseAndSetIfChanged(ref поле, value, "Имя").
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace ReactiveUI.Fody
{
	/// <summary>Ткач Fody: переписывает сеттеры автосвойств с [Reactive] в наследниках IReactiveObject.</summary>
	public class ModuleWeaver : BaseModuleWeaver
	{
		private const string AttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

		/// <summary>Сборки, в которых ищутся типы ReactiveUI.</summary>
		public override IEnumerable<string> GetAssembliesForScanning()
		{
			yield return "ReactiveUI";
		}

		/// <summary>Сборка ReactiveUI.Fody.Helpers остаётся в ссылках: атрибут виден при отражении, как у оригинала.</summary>
		public override bool ShouldCleanReference => false;

		/// <summary>Переписывает сеттеры всех помеченных свойств модуля.</summary>
		public override void Execute()
		{
			var raiseAndSet = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
				.Methods.Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4));

			foreach (var type in ModuleDefinition.GetTypes().Where(t => t.IsClass && IsReactiveObject(t)))
			{
				// Only properties marked with [Reactive] are rewritten here. ReactiveUI.Fody also
				// weaves [ObservableAsProperty] properties, and this stub does not.
				foreach (var property in type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == AttributeName)))
				{
					if (property.SetMethod == null)
					{
						WriteError($"Свойство {type.FullName}.{property.Name} с [Reactive] не имеет сеттера.");
						continue;
					}

					var field = property.GetMethod?.Body.Instructions
						.Select(i => i.Operand).OfType<FieldReference>().FirstOrDefault();
					if (field == null || !field.Name.EndsWith("k__BackingField"))
					{
						WriteError($"Свойство {type.FullName}.{property.Name} с [Reactive] должно быть автосвойством.");
						continue;
					}

					var owner = type.HasGenericParameters
						? (TypeReference) type.MakeGenericInstanceType(type.GenericParameters.ToArray())
						: type;
					var call = new GenericInstanceMethod(raiseAndSet);
					call.GenericArguments.Add(owner);
					call.GenericArguments.Add(property.PropertyType);

					var body = property.SetMethod.Body;
					body.Instructions.Clear();
					body.ExceptionHandlers.Clear();
					body.Variables.Clear();
					var il = body.GetILProcessor();
					il.Emit(OpCodes.Ldarg_0);
					il.Emit(OpCodes.Ldarg_0);
					il.Emit(OpCodes.Ldflda, field);
					il.Emit(OpCodes.Ldarg_1);
					il.Emit(OpCodes.Ldstr, property.Name);
					il.Emit(OpCodes.Call, call);
					il.Emit(OpCodes.Pop);
					il.Emit(OpCodes.Ret);
				}
			}
		}

		private static bool IsReactiveObject(TypeReference reference)
		{
			for (var type = reference?.Resolve(); type != null; type = type.BaseType?.Resolve())
			{
				if (type.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
					return true;
			}

			return false;
		}
	}
}

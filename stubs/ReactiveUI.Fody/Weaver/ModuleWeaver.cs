/*
 * Stand-in of ReactiveUI.Fody's weaver: the setter of each auto-property marked [Reactive]
 * becomes this.RaiseAndSetIfChanged(ref backingField, value, "Name").
 */
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override void Execute()
    {
        var raiseAndSetIfChanged = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
                                   .Methods.Single(x => x.Name == "RaiseAndSetIfChanged");

        foreach (var property in ModuleDefinition.Types.SelectMany(x => x.Properties)
                                                 .Where(x => x.CustomAttributes.Any(a => a.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute")))
        {
            var field = property.DeclaringType.Fields.SingleOrDefault(x => x.Name == $"<{property.Name}>k__BackingField");
            if (field is null || property.SetMethod is null)
            {
                WriteError($"[Reactive] needs an auto-property with a setter: {property.FullName}");
                continue;
            }

            var method = new GenericInstanceMethod(ModuleDefinition.ImportReference(raiseAndSetIfChanged));
            method.GenericArguments.Add(property.DeclaringType);
            method.GenericArguments.Add(property.PropertyType);

            var body = property.SetMethod.Body;
            body.Instructions.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, field);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, method);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }
    }

    public override bool ShouldCleanReference => false;
}

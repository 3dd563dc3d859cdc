/*
 * Uses Mono.Cecil to rewrite the game assembly's IL. It picks StartCameraPositionControl, or
 * StageManager if that type is absent, and makes its Update and Start methods first call the
 * same-named methods on FloatingHeadPlugin, passing the instance. The plugin type comes from a DLL
 * next to the patcher. After both calls are injected, ReplaceKeyCode swaps one small integer
 * constant in several Update methods.
 */
using System.Linq;
using System.IO;
using System.Reflection;

using Mono.Cecil;
using Mono.Cecil.Cil;
namespace CALNOREN.FloatingHead.Patcher
{
    public static class FloatingHeadPatcher
    {
        /// <summary>
		/// The DLLs to be patched. Usually <c>Assembly-CSharp.dll</c>.
		/// </summary>
		public static readonly string[] TargetAssemblyNames =
        {
            "Assembly-CSharp.dll"
        };

        /// <summary>
		/// Patches the assemblies.
		/// </summary>
		/// <param name="assembly">The assemblies.</param>
		public static void Patch(AssemblyDefinition assembly)
        {
            // If neither type exists, nothing is changed, and the key replacements are skipped
            // too.
            var targetType = assembly.MainModule.GetType("StartCameraPositionControl");
            if (targetType == null)
                targetType = assembly.MainModule.GetType("StageManager");
            if (targetType != null)
            {
                var mtd = targetType.Methods.First(meth => meth.Name == "Update");
                // The anchor is taken before any insertion, so the injected instructions run ahead
                // of the method's original first instruction.
                var anchor = mtd.Body.Instructions.First();
                var ilp = mtd.Body.GetILProcessor();

                 // The plugin DLL must sit in the patcher's own folder. If it is missing, the
                 // method returns before inserting anything.
                 string dllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "CALNOREN.FloatingHead.Plugin.dll");
                if (!File.Exists(dllPath))
                    return;
                // InMemory makes Cecil read the whole file at once rather than keep reading from
                // it on disk.
                TypeDefinition pluginType = AssemblyDefinition.ReadAssembly(dllPath, new ReaderParameters { InMemory = true }).MainModule.Types.First(
                    t => t.Name == "FloatingHeadPlugin");
                if (pluginType == null)
                    return;
                // ImportReference adds a reference in the target module, so the patched assembly
                // will depend on the plugin assembly.
                var call = ilp.Create(OpCodes.Call, mtd.Module.ImportReference(
                        pluginType.Methods.First(meth=>meth.Name=="Update")));
                // Inserting both before the same anchor keeps their order: ldarg.0, call, original
                // code.
                ilp.InsertBefore(anchor, ilp.Create(OpCodes.Ldarg_0));
                ilp.InsertBefore(anchor, call);
                // If the DLL check below fails, Update stays patched but Start does not.
                mtd = targetType.Methods.First(meth => meth.Name == "Start");
                anchor = mtd.Body.Instructions.First();
                ilp = mtd.Body.GetILProcessor();

                dllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "CALNOREN.FloatingHead.Plugin.dll");
                if (!File.Exists(dllPath))
                    return;
                pluginType = AssemblyDefinition.ReadAssembly(dllPath, new ReaderParameters { InMemory = true }).MainModule.Types.First(
                    t => t.Name == "FloatingHeadPlugin");
                if (pluginType == null)
                    return;
                var call2 = ilp.Create(OpCodes.Call, mtd.Module.ImportReference(
                        pluginType.Methods.First(meth => meth.Name == "Start")));
                ilp.InsertBefore(anchor, ilp.Create(OpCodes.Ldarg_0));
                ilp.InsertBefore(anchor, call2);
                // Types or methods that don't exist are skipped silently by ReplaceKeyCode.
                ReplaceKeyCode(assembly, "StageManager", "Update", 113, 49);
                ReplaceKeyCode(assembly, "StartCameraPositionControl", "Update",113, 49);
                ReplaceKeyCode(assembly, "GameObjectController", "Update", 113, 49);
                ReplaceKeyCode(assembly, "SceenFade", "Update", 113, 49);
                ReplaceKeyCode(assembly, "EndingController", "Update", 113, 49);
            }
        }
        /// <summary>
        /// Only ldc.i4.s loads are matched, so both keys must fit in an sbyte.
        /// </summary>
        static void ReplaceKeyCode(AssemblyDefinition assembly, string typeName, string methodName, sbyte oldKey, sbyte newKey)
        {
            var type = assembly.MainModule.GetType(typeName);
            if (type == null)
                return;
            var methodDefinition = type.Methods.FirstOrDefault(meth => meth.Name == methodName);
            if (methodDefinition == null)
                return;
            var anchor = methodDefinition.Body.Instructions.Where(i => 
                i.OpCode == OpCodes.Ldc_I4_S && ((sbyte)i.Operand) == oldKey).FirstOrDefault();
            if (anchor == null)
                return;
            // Only the first matching instruction changes; later loads of the same constant stay
            // as they are.
            anchor.Operand = newKey;
        }
    }
}

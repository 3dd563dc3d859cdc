/*
 * Loads every *.patcher.dll beside this assembly when the class is first used and registers each
 * public, non-nested class that has a public static string[] TargetAssemblyNames field and a
 * public static Patch(AssemblyDefinition) method. Registration maps each lower-cased target name
 * to the Patch methods that asked for it. Patch takes an assembly's raw bytes from unmanaged
 * memory and reads them with Mono.Cecil. It runs the registered methods for that name in
 * registration order, then writes the rewritten image and its length back to the caller. An
 * AssemblyResolve handler lets dependencies load from the same folder.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CALNOREN
{
public class PatchManager
{
    /// <summary>
    /// Keys are lower-cased, so a class listing one name twice gets its method added twice and runs
    /// twice.
    /// </summary>
    private static Dictionary<string, List<MethodInfo>> _patches = new Dictionary<string, List<MethodInfo>>();

    private static void AddPatcher(Type type)
    {
        if (!type.IsClass) return;
        if (!type.IsPublic) return;
        if (type.IsNested) return;

        var assemblyNamesField = type.GetField("TargetAssemblyNames", BindingFlags.Static | BindingFlags.Public);
        if (assemblyNamesField == null) return;
        if (assemblyNamesField.FieldType != typeof(string[])) return;

        var patchMethod = type.GetMethod("Patch", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(AssemblyDefinition) }, null);
        if (patchMethod == null) return;

        var assNames = assemblyNamesField.GetValue(null) as string[];

        List<MethodInfo> methodList;
        // If the field holds null, Select throws, and the static constructor's catch skips the
        // rest of that patcher file.
        foreach (var assName in assNames.Select(x => x.ToLower()))
        {
            if (_patches.TryGetValue(assName, out methodList) == false)
            {
                methodList = new List<MethodInfo>();
                _patches.Add(assName, methodList);
            }

            methodList.Add(patchMethod);
        }
    }

    static PatchManager()
    {
        var domain = AppDomain.CurrentDomain;
        // Hooked before any patcher loads, so the patchers' own references to DLLs in this folder
        // can resolve.
        domain.AssemblyResolve += LoadFromSameFolder;

        string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var assemblies = Directory.GetFiles(assemblyFolder, "*.patcher.dll", SearchOption.TopDirectoryOnly);

        foreach (var ass in assemblies)
        {
            try
            {
                // An exception from GetTypes or AddPatcher skips the remaining types of this file
                // only; later files still load.
                var types = Assembly.LoadFile(ass).GetTypes();

                foreach (var type in types)
                {
                    AddPatcher(type);
                }
            }
            catch (Exception )
            {
            }
        }
    }

    public static void Patch(string assemblyName, IntPtr assemblyData, int size, IntPtr newAssemblyData, ref int newSize)
    {
        var lower = assemblyName.ToLower();
        if (!_patches.TryGetValue(lower, out var methods))
        {
            // Zero tells the caller nothing was patched; lookup ignores case, so "Foo" and "foo"
            // match the same entry.
            newSize = 0;
            return;
        }

        try
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(assemblyFolder);

            var readerParameters = new ReaderParameters
            {
                AssemblyResolver = resolver,
            };
            var rawAssembly = new byte[size];
            Marshal.Copy(assemblyData, rawAssembly, 0, size);

            var asmem = new MemoryStream(rawAssembly);
            var asmDef = AssemblyDefinition.ReadAssembly(asmem, readerParameters);

            foreach (var target in methods)
            {
                try
                {
                    // An exception from one patcher is discarded, and the next still runs on the
                    // same definition.
                    target.Invoke(null, new object[] { asmDef });
                }
                catch (Exception)
                {
                }
            }

            var newasmem = new MemoryStream();
            asmDef.Write(newasmem);

            var newassemblyData = newasmem.ToArray();
            newSize = newassemblyData.Length;
            // The caller's buffer receives all newSize bytes of the rewritten image.
            Marshal.Copy(newassemblyData, 0, newAssemblyData, newSize);


        }
        catch (Exception)
        {

        }
    }

    private static Assembly LoadFromSameFolder(object sender, ResolveEventArgs args)
    {
        string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Only the simple name is used, so a requested version or culture is ignored; null leaves
        // resolution to other handlers.
        string assemblyPath = Path.Combine(assemblyFolder, new AssemblyName(args.Name).Name + ".dll");
        if (!File.Exists(assemblyPath)) return null;
        return Assembly.LoadFrom(assemblyPath);
    }
}
}

/*
 * Checks the patcher two ways: through PatchManager.Patch with unmanaged buffers, as the example
 * loader calls it, and through FloatingHeadPatcher.Patch on an assembly read with Mono.Cecil. A
 * patched method passes when it begins by loading this and then calling the FloatingHeadPlugin
 * method of the same name.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CALNOREN.FloatingHead.Patcher;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace CALNOREN.Tests
{
    public class PatchTests
    {
        private static readonly string gamePath = Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll");

        private static void AssertCallsPlugin(TypeDefinition type, string methodName)
        {
            var body = type.Methods.First(m => m.Name == methodName).Body.Instructions;
            Assert.Equal(OpCodes.Ldarg_0, body[0].OpCode);
            Assert.Equal(OpCodes.Call, body[1].OpCode);
            var called = (MethodReference)body[1].Operand;
            Assert.Equal("CALNOREN.FloatingHead.Plugin.FloatingHeadPlugin::" + methodName, called.DeclaringType.FullName + "::" + called.Name);
        }

        /// <summary>
        /// Single throws unless Update has exactly one ldc.i4.s. Its operand is a boxed sbyte, so
        /// it is compared with (sbyte)49, KeyCode.Alpha1, while the game's StageManager tests Q,
        /// 113.
        /// </summary>
        private static object KeyIn(TypeDefinition type) =>
            type.Methods.First(m => m.Name == "Update").Body.Instructions.Single(i => i.OpCode == OpCodes.Ldc_I4_S).Operand;

        [Fact]
        public void PatchManagerRunsThePatcherOnTheGameImage()
        {
            var image = File.ReadAllBytes(gamePath);
            IntPtr data = Marshal.AllocHGlobal(image.Length);
            IntPtr newData = Marshal.AllocHGlobal(image.Length * 2);
            Marshal.Copy(image, 0, data, image.Length);
            int newSize = 0;

            // The mixed-case name checks that the target is matched regardless of case.
            PatchManager.Patch("assembly-CSharp.DLL", data, image.Length, newData, ref newSize);

            var patched = new byte[newSize];
            Marshal.Copy(newData, patched, 0, newSize);
            // The buffers are freed only after the result has been copied out.
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(newData);
            var module = ModuleDefinition.ReadModule(new MemoryStream(patched));
            AssertCallsPlugin(module.GetType("StartCameraPositionControl"), "Start");
            AssertCallsPlugin(module.GetType("StartCameraPositionControl"), "Update");
            Assert.Equal((sbyte)49, KeyIn(module.GetType("StageManager")));
        }

        [Fact]
        public void PatchManagerLeavesAnAssemblyNoPatcherTargets()
        {
            // Starting at -1 shows that Patch writes 0 for a name it does not target, given null
            // buffers and zero length.
            int newSize = -1;

            PatchManager.Patch("Other.dll", IntPtr.Zero, 0, IntPtr.Zero, ref newSize);

            Assert.Equal(0, newSize);
        }

        [Fact]
        public void PatcherCallsThePluginFromStageManagerWithoutTheCameraControl()
        {
            var game = AssemblyDefinition.ReadAssembly(gamePath);
            // With the camera class removed, the hooks are expected on StageManager's Start and
            // Update instead.
            game.MainModule.Types.Remove(game.MainModule.GetType("StartCameraPositionControl"));

            FloatingHeadPatcher.Patch(game);

            AssertCallsPlugin(game.MainModule.GetType("StageManager"), "Start");
            AssertCallsPlugin(game.MainModule.GetType("StageManager"), "Update");
        }
    }
}

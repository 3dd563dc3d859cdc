// Does the part of the game's native loader, which hands Assembly-CSharp.dll's image to
// PatchManager.Patch, and of the engine, which runs the patched game: each behaviour's Start once,
// then Update every frame. Neither can be had here. Each argument is a frame, keys joined by '+'.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

var image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"));
IntPtr data = Marshal.AllocHGlobal(image.Length);
IntPtr newData = Marshal.AllocHGlobal(image.Length * 2);
Marshal.Copy(image, 0, data, image.Length);
int newSize = 0;
CALNOREN.PatchManager.Patch("Assembly-CSharp.dll", data, image.Length, newData, ref newSize);
var patched = new byte[newSize];
Marshal.Copy(newData, patched, 0, newSize);
Console.WriteLine($"Assembly-CSharp.dll: {image.Length} bytes, patched: {newSize} bytes");

var game = Assembly.Load(patched);
var rig = new GameObject("[CameraRig]");
var player = new GameObject("Player");
player.AddComponent<CharacterController>();
var behaviours = new[]
{
    player.AddComponent(game.GetType("StartCameraPositionControl")),
    player.AddComponent(game.GetType("StageManager"))
};
void Call(string name)
{
    foreach (var behaviour in behaviours)
        behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(behaviour, null);
}

Call("Start");
Console.WriteLine($"after Start, Player has a CharacterController: {player.GetComponent<CharacterController>() != null}");
for (int frame = 0; frame < args.Length; frame++)
{
    Input.Held.Clear();
    foreach (var key in args[frame].Split('+'))
        Input.Held.Add(Enum.Parse<KeyCode>(key));
    Call("Update");
    Console.WriteLine($"frame {frame + 1} {args[frame]}: rig at {rig.transform.position}, forward {rig.transform.forward}");
}

// Stand-in for the game's Assembly-CSharp.dll, which can't be had here: only the classes that the
// patcher rewrites, in the global namespace.
using System;
using UnityEngine;

public class StartCameraPositionControl : MonoBehaviour
{
    private void Start() { }

    private void Update() { }
}

public class StageManager : MonoBehaviour
{
    private void Start() { }

    private void Update()
    {
        if (Input.GetKey(KeyCode.Q))
            Console.WriteLine("StageManager: the stage key is held");
    }
}

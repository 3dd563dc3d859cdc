/*
 * Flies the "[CameraRig]" object by keyboard: Start caches its transform, then Update moves it
 * along its own axes and yaws it, doubled while Shift is held.
 */
using UnityEngine;

namespace CALNOREN.FloatingHead.Plugin {
    public static class FloatingHeadPlugin {
        static private Transform trans = null;
        public static void Start(MonoBehaviour obj) {
            trans = GameObject.Find("[CameraRig]").transform;

            // Remove CharacterController
            CharacterController ch = obj.GetComponent<CharacterController>();
            GameObject.Destroy(ch);
        }

        public static void Update(MonoBehaviour obj) {
            // Until Start has run, trans is null and nothing moves.
            if (trans == null)
                return;

            float x = 0f;
            float y = 0f;
            float z = 0f;
            float rot = 0f;
            float mlt = 1f;

            // Later checks win, so holding D and A gives x = -0.01.
            if (Input.GetKey(KeyCode.D))  x = 0.01f;
            if (Input.GetKey(KeyCode.A))  x = -0.01f;
            if (Input.GetKey(KeyCode.W))  z = 0.01f;
            if (Input.GetKey(KeyCode.S))  z = -0.01f;
            if (Input.GetKey(KeyCode.X))  y = 0.01f;
            if (Input.GetKey(KeyCode.Z))  y = -0.01f;

            if (Input.GetKey(KeyCode.E))  rot = 1f;
            if (Input.GetKey(KeyCode.Q))  rot = -1f;

            if (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift))
                mlt = 2f;

            // With Shift and W held, the rig moves 0.02 units along its own forward per call.
            Vector3 v = trans.position;
                v += trans.right * x * mlt;
                v += trans.up * y * mlt;
                v += trans.forward * z * mlt;

            trans.position = v;
            // Rotate turns 1 degree about local Y; Shift does not scale it.
            if (rot != 0f)
                trans.Rotate(new Vector3(0f, rot, 0f));
        }
    }
}

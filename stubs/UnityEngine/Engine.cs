// Stand-in for UnityEngine: the engine's loop, driven by the host program and the tests (not part of Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Engine
    {
        // Starts a frame: advances the clocks, runs the destroys that are due; key edges set before it count in it.
        // Call it before the frame's updates.
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.time += Time.deltaTime;
            Object.RunPending();
        }

        // One physics step: the fixed-update callback (if given) sees deltaTime = dt, then the rigidbodies move.
        public static void FixedStep(float dt, Action fixedUpdate = null)
        {
            float frameDt = Time.deltaTime;
            Time.fixedDeltaTime = dt;
            Time.deltaTime = dt;
            Time.fixedTime += dt;
            try { fixedUpdate?.Invoke(); }
            finally
            {
                Rigidbody.StepAll(dt);
                Time.deltaTime = frameDt;
            }
        }

        // Unloads the scene: destroys the root objects (all, or those not kept by DontDestroyOnLoad).
        public static void Reset(bool all = false)
        {
            foreach (var go in new List<GameObject>(GameObject.live))
                if (go && go.transform.parent == null && (all || !go.persistent)) Object.DestroyImmediate(go);
        }
    }
}

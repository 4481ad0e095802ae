using System.Collections.Generic;
using BoneLib;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// "Hear what the drone hears" mode: turns off the player's own AudioListeners and
/// puts an extra one on the drone camera, so sounds near the drone are heard at it
/// instead of at you. Only used when the setting is on.
/// </summary>
internal static class DroneEars
{
    private static GameObject _go;
    private static readonly List<AudioListener> _off = new();

    public static bool Active => _go != null;

    public static void Attach()
    {
        // A second Attach while active would disable the drone listener itself and lose the
        // player's listeners, so it is a no-op.
        if (_go != null || !Settings.PilotHearDrone.Value) return;
        try
        {
            // Only listeners switched off here are turned back on by Detach; ones already disabled
            // stay disabled.
            _off.Clear();
            foreach (var al in Object.FindObjectsOfType<AudioListener>())
                if (al != null && al.enabled)
                {
                    al.enabled = false;
                    _off.Add(al);
                }

            _go = new GameObject("RadioStrike_DroneEars");
            _go.AddComponent<AudioListener>();
            // Places the listener at once so the first frame isn't heard from the world origin.
            Follow();
        }
        catch (System.Exception e)
        {
            Main.Log.Warning("Hear through drone: " + e.Message);
            // A failure part way through still re-enables whatever listeners were already turned
            // off.
            Detach();
        }
    }

    /// <summary>
    /// Called every frame while active; keeps the listener on the drone camera and does nothing if
    /// there is no camera.
    /// </summary>
    public static void Follow()
    {
        if (_go == null) return;
        try
        {
            var cam = FpvGoggles.CamTransform;
            if (cam != null) _go.transform.SetPositionAndRotation(cam.position, cam.rotation);
        }
        catch { }
    }

    public static void Detach()
    {
        try
        {
            if (_go != null) Object.Destroy(_go);
        }
        catch { }

        // Cleared before re-enabling so Active reads false even if a listener throws.
        _go = null;
        foreach (var al in _off)
            try
            {
                if (al != null) al.enabled = true;
            }
            catch { }

        _off.Clear();
    }
}

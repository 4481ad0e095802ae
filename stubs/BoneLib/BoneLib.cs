// Stand-in for BoneLib: the player rig (built by the host), audio buses, crate spawning and the game hooks.
using System;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;

namespace BoneLib
{
    public class BoneLibMod : MelonMod { }

    public static class Player
    {
        public static RigManager RigManager { get; private set; }
        public static ControllerRig ControllerRig { get; private set; }
        public static RemapRig RemapRig { get; private set; }
        public static UIRig UIRig { get; private set; }
        public static Transform Head { get; private set; }
        public static BaseController LeftController { get; private set; }
        public static BaseController RightController { get; private set; }
        public static Hand LeftHand { get; private set; }
        public static Hand RightHand { get; private set; }
        public static bool HandsExist => LeftHand != null && RightHand != null;
        public static bool ControllersExist => LeftController != null && RightController != null;

        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.AttachedObject : null;

        // The host's part: the rig at the origin, head 1.7 m up looking +z (the main camera), hands in front.
        public static RigManager BuildRig()
        {
            ClearRig();
            RigManager = new GameObject("[RigManager (Blank)]").AddComponent<RigManager>();
            var root = RigManager.gameObject;
            var phys = Child(root, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
            phys.feet = Child(phys.gameObject, "Feet", Vector3.zero);
            Child(phys.gameObject, "Pelvis", new Vector3(0f, 1f, 0f)).AddComponent<Rigidbody>().isKinematic = true;
            RigManager.physicsRig = phys;
            RigManager.avatar = Child(root, "Avatar", Vector3.zero).AddComponent<Il2CppSLZ.VRMK.Avatar>();
            ControllerRig = Child(root, "ControllerRig", Vector3.zero).AddComponent<ControllerRig>();
            RemapRig = Child(root, "RemapRig", Vector3.zero).AddComponent<RemapRig>();
            UIRig = Child(root, "UIRig", Vector3.zero).AddComponent<UIRig>();
            UIRig.popUpMenu = UIRig.gameObject.AddComponent<PopUpMenuView>();
            var head = Child(ControllerRig.gameObject, "Head", new Vector3(0f, 1.7f, 0f));
            Head = head.transform;
            Camera.SetMain(head.AddComponent<Camera>());
            LeftController = Child(ControllerRig.gameObject, "LeftController", new Vector3(-0.2f, 1.2f, 0.35f)).AddComponent<BaseController>();
            RightController = Child(ControllerRig.gameObject, "RightController", new Vector3(0.2f, 1.2f, 0.35f)).AddComponent<BaseController>();
            LeftHand = Child(LeftController.gameObject, "LeftHand", Vector3.zero).AddComponent<Hand>();
            RightHand = Child(RightController.gameObject, "RightHand", Vector3.zero).AddComponent<Hand>();
            LeftHand.Controller = LeftController;
            RightHand.Controller = RightController;
            return RigManager;
        }

        public static void ClearRig()
        {
            if (RigManager != null) UnityEngine.Object.DestroyImmediate(RigManager.gameObject);
            Camera.SetMain(null);
            RigManager = null; ControllerRig = null; RemapRig = null; UIRig = null; Head = null;
            LeftController = RightController = null;
            LeftHand = RightHand = null;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }
    }

    public static class Audio
    {
        public static AudioMixerGroup Gunshot { get; } = new AudioMixerGroup { name = "Gunshot" };
        public static AudioMixerGroup InHead { get; } = new AudioMixerGroup { name = "InHead" };
    }

    public static class HelperMethods
    {
        public static bool Loading { get; set; }

        /// <summary>
        /// This returns only the Loading flag, which the host sets. BoneLib itself asks the game's
        /// scene streamer whether a level is loading.
        /// </summary>
        public static bool IsLoading() => Loading;

        // An installed crate's asset is copied in; any other barcode gets a plain object. It is named after the
        // barcode and handed over at once.
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
        {
            var go = AssetWarehouse.Instance.TryGetCrate(new Barcode(barcode), out SpawnableCrate crate)
                ? UnityEngine.Object.Instantiate(crate.MainGameObject.Asset) : new GameObject();
            go.name = barcode;
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = scale;
            go.AddComponent<Poolee>().despawned = despawnAction;
            spawnAction?.Invoke(go);
        }
    }

    public struct LevelInfo
    {
        public LevelInfo(string title, string barcode = null)
        {
            this.title = title;
            this.barcode = barcode ?? title;
        }

        public string title, barcode;
    }

    // Raised by the host; a failing handler is reported and the others still run.
    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<RigManager> OnPlayerDeathImminent;
        public static event Action<RigManager> OnPlayerDeath;
        public static event Action<RigManager, float> OnPlayerDamageReceived;
        public static event Action<Gun> OnPostFireGun;

        public static void RaiseLevelLoaded(LevelInfo level) => Each(OnLevelLoaded, h => h(level));
        public static void RaiseLevelUnloaded() => Each(OnLevelUnloaded, h => h());
        public static void RaisePlayerDeathImminent(RigManager rig) => Each(OnPlayerDeathImminent, h => h(rig));
        public static void RaisePlayerDeath(RigManager rig) => Each(OnPlayerDeath, h => h(rig));
        public static void RaisePlayerDamageReceived(RigManager rig, float damage) => Each(OnPlayerDamageReceived, h => h(rig, damage));
        public static void RaisePostFireGun(Gun gun) => Each(OnPostFireGun, h => h(gun));

        public static void ClearAll()
        {
            OnLevelLoaded = null; OnLevelUnloaded = null; OnPlayerDeathImminent = null;
            OnPlayerDeath = null; OnPlayerDamageReceived = null; OnPostFireGun = null;
        }

        private static void Each<T>(T hooks, Action<T> call) where T : Delegate
        {
            if (hooks == null) return;
            foreach (T h in hooks.GetInvocationList())
            {
                try { call(h); }
                catch (Exception e) { MelonLogger.Print("BoneLib", "Error", "Hook handler failed: " + e); }
            }
        }
    }
}

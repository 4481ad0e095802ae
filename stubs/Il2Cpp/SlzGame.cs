// Stand-in for the game's other Il2CppSLZ namespaces (AI, combat, damage, pool, warehouse, sound, UI rig).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.VoidLogic;
using MelonLoader.Utils;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public BehaviourBaseNav behaviour;

        public AIBrain() { behaviour = new BehaviourBaseNav { health = new SubBehaviourHealth(this) }; }
    }

    public class BehaviourBaseNav
    {
        public SubBehaviourHealth health;
    }

    public class SubBehaviourHealth
    {
        private readonly AIBrain _brain;
        public float maxHitPoints = 100f, cur_hp = 100f;

        public SubBehaviourHealth(AIBrain brain) { _brain = brain; }

        public void TakeDamage(int muscle, Attack attack)
        {
            if (_brain.isDead || attack == null) return;
            cur_hp -= attack.damage;
            if (cur_hp <= 0f) Kill();
        }

        public void Kill()
        {
            cur_hp = 0f;
            _brain.isDead = true;
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public Vector3 origin, direction, normal;
        public Collider collider;
        public AttackType attackType;
        public bool backFacing;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt, Fire, Electric, Stabbing }

    public class SurfaceData : ScriptableObject
    {
        public Color ParicleColorTint = Color.white;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour { }

    public class MuscleCollisionBroadcaster : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public int muscleIndex;
        public Attack lastAttack;

        public void ReceiveAttack(Attack attack) => lastAttack = attack;
    }
}

namespace Il2CppSLZ.Combat
{
    public class EnemyDamageReceiver : MonoBehaviour
    {
        public Component e_health;
        public Attack lastAttack;

        public void ReceiveAttack(Attack attack) => lastAttack = attack;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class UIRig : MonoBehaviour
    {
        public PopUpMenuView popUpMenu;
    }

    public class PopUpMenuView : MonoBehaviour
    {
        public bool isActive;

        public void Activate() => isActive = true;
        public void Deactivate() => isActive = false;
    }

    public class Player_Health : MonoBehaviour
    {
        public float max_Health = 100f, curr_Health = 100f;

        public void TAKEDAMAGE(float damage) => curr_Health = Mathf.Max(0f, curr_Health - damage);
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public Player_Health health;

        public void ReceiveAttack(Attack attack) { if (health != null && attack != null) health.TAKEDAMAGE(attack.damage); }
    }

    public class DamageVolume : MonoBehaviour
    {
        public float _damage = 10f, _mapHigh = 1f, _effectiveDistance = 5f, distanceMinimum, distanceMaximum = 5f;
    }
}

namespace Il2CppSLZ.Marrow.VoidLogic
{
    public class SimpleExplosionForce : MonoBehaviour
    {
        public float power = 10f, radius = 5f;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class ImpactProperties : MonoBehaviour
    {
        public SurfaceData surfaceData;
    }
}

namespace Il2CppSLZ.Marrow.Circuits
{
    public class Circuit : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public System.Action<GameObject> despawned;

        public void Despawn()
        {
            var go = gameObject;
            despawned?.Invoke(go);
            // The object is destroyed here. The game's pool instead keeps a despawned object
            // inactive so that it can be reused.
            UnityEngine.Object.Destroy(go);
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }

        public string ID { get; }
        public override string ToString() => ID;
    }

    public class Crate
    {
        public Barcode Barcode;
        public string Title;
    }

    public class SpawnableCrate : Crate
    {
        public MarrowGameObject MainGameObject;
    }

    public class MarrowGameObject
    {
        public GameObject Asset;

        /// <summary>
        /// The callback runs at once with the asset that is already held. In the game, the asset is
        /// loaded asynchronously and the callback runs once loading finishes.
        /// </summary>
        public void LoadAsset(Il2CppSystem.Action<GameObject> loaded) => loaded?.Invoke(Asset);
    }

    // The game's content stands in as installed pallets: a folder in Mods/ named after a pallet barcode holds the
    // crates whose barcodes begin with that name. A crate's asset is a plain explosion object, kept out of the scene
    // list, with what the mod reads of one: a damage volume on a trigger sphere, an explosion force and the Fire and
    // Smoke emitters. It deals no damage itself.
    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; } = new AssetWarehouse();
        private readonly Dictionary<string, SpawnableCrate> _crates = new();

        public bool HasCrate(Barcode barcode) => Installed(barcode);

        public bool TryGetCrate<T>(Barcode barcode, out T crate) where T : Crate
        {
            crate = Installed(barcode) ? Crate(barcode) as T : null;
            return crate != null;
        }

        private static bool Installed(Barcode barcode)
        {
            string dir = MelonEnvironment.ModsDirectory;
            if (barcode?.ID == null || !Directory.Exists(dir)) return false;
            foreach (var pallet in Directory.GetDirectories(dir))
                if (barcode.ID.StartsWith(Path.GetFileName(pallet) + ".", StringComparison.Ordinal)) return true;
            return false;
        }

        private SpawnableCrate Crate(Barcode barcode)
        {
            if (_crates.TryGetValue(barcode.ID, out var crate)) return crate;
            var asset = new GameObject(barcode.ID);
            var trigger = asset.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 5f;
            asset.AddComponent<DamageVolume>();
            asset.AddComponent<SimpleExplosionForce>();
            foreach (var name in new[] { "Fire", "Smoke" })
            {
                var emitter = new GameObject(name);
                emitter.transform.SetParent(asset.transform, false);
                emitter.AddComponent<ParticleSystem>();
                GameObject.live.Remove(emitter);
            }
            GameObject.live.Remove(asset);
            crate = new SpawnableCrate { Barcode = barcode, MainGameObject = new MarrowGameObject { Asset = asset } };
            _crates[barcode.ID] = crate;
            return crate;
        }
    }
}

namespace Il2CppSLZ.SFX
{
    public class TriggeredAudio : MonoBehaviour
    {
        public Il2CppReferenceArray<AudioClip> audioClips;
        public float volume = 1f, min_distance = 1f, pitch = 1f;
        public int playCount;

        // Kept out of line so that Harmony can patch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAudio()
        {
            playCount++;
            var src = GetComponent<AudioSource>();
            if (src != null && audioClips != null && audioClips.Length > 0)
                src.PlayOneShot(audioClips[UnityEngine.Random.Range(0, audioClips.Length)], volume);
        }
    }
}

// Plain stand-in for the game (RoR2) and its sound engine: bodies, masters and catalogs that the
// host's part builds and fills; the sound engine records what it was asked to play, and where.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

public static class AkSoundEngine {
    public static readonly List<(string sound, GameObject target)> played = new List<(string, GameObject)>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string eventName, GameObject gameObject) {
        played.Add((eventName, gameObject));
        return (uint)played.Count;
    }
}

namespace RoR2 {
    public enum TeamIndex { Player = 1, Monster = 2 }
    public enum BodyIndex { None = -1 }

    public class CharacterBody : MonoBehaviour {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public static event Action<CharacterBody> onBodyStartGlobal;

        public CharacterMaster master;
        public ModelLocator modelLocator;
        public TeamComponent teamComponent;
        public HealthComponent healthComponent;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isPlayerControlled;
        public float bestFitRadius = 1f;
        public NetworkInstanceId netId;

        private void Start() { instances.Add(this); onBodyStartGlobal?.Invoke(this); }
        private void OnDisable() => instances.Remove(this);
    }

    public class ModelLocator : Component { public Transform modelTransform; }
    public class TeamComponent : Component { public TeamIndex teamIndex; }
    /// <summary>
    /// A plain field that stays true unless set, whereas in the game alive follows the remaining
    /// health.
    /// </summary>
    public class HealthComponent : Component { public bool alive = true; }

    public class CharacterMaster : MonoBehaviour {
        public PlayerCharacterMasterController playerCharacterMasterController;
        public MinionOwnership minionOwnership;
        public Inventory inventory;
        public CharacterBody body;
        public CharacterBody GetBody() => body;
    }

    public class MinionOwnership : Component { public CharacterMaster ownerMaster; }

    public class Inventory : Component {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();
        public void GiveItem(ItemDef item, int count) => items[item] = GetItemCountEffective(item) + count;
        public int GetItemCountEffective(ItemDef item) => items.GetValueOrDefault(item);
    }

    public class PlayerCharacterMasterController : MonoBehaviour {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public CharacterMaster master;
        private void Awake() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }

    public class LocalUser { public CharacterMaster cachedMaster; }
    public static class LocalUserManager {
        public static List<LocalUser> readOnlyLocalUsersList { get; } = new List<LocalUser>();
    }

    public class Run : MonoBehaviour {
        public static Run instance;
        private void Awake() => instance = this;
    }

    public static class RoR2Application {
        // Raised by the host's part once the catalogs are loaded.
        public static Action onLoad;
    }

    public static class BodyCatalog {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;

        public static void Register(GameObject prefab) {
            prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)prefabs.Count;
            prefabs.Add(prefab);
        }
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)prefabs.FindIndex(p => p.name == name);
        public static string GetBodyName(BodyIndex index) => index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index].name : null;
    }

    public class ItemDef : UnityEngine.Object { }

    public static class RoR2Content {
        public static class Items {
            public static readonly ItemDef TitanGoldDuringTP = new ItemDef { name = "TitanGoldDuringTP" };
        }
    }
}

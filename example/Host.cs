// The host's part: what the game and the mod loader do around the plug-in. It registers the game's
// content, loads the plug-in as the mod loader does, and builds runs (a Stage) whose frames it steps.
using System.Linq;
using AllAlliesEmote;
using BepInEx;
using BepInEx.Bootstrap;
using EmotesAPI;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Example {
    public static class Host {
        public const string EmotesGUID = "com.weliveinasociety.CustomEmotesAPI", SettingsGUID = "com.rune580.riskofoptions";
        // Prefabs are kept under an inactive object, so they never run.
        private static readonly GameObject prefabs = new GameObject("Prefabs");
        private static GameObject loader;

        static Host() {
            prefabs.SetActive(false);
            CustomEmotesAPI.emotes["Dance"] = new EmoteClip { clip = new[] { Clip("Dance_A", 2f, true), Clip("Dance_B", 2f, true) }, sound = "Play_Dance" };
            CustomEmotesAPI.emotes["Wave"] = new EmoteClip { clip = new[] { Clip("Wave", 1.5f, false) }, sound = "Play_Wave" };

            Skeleton(Body("CommandoBody", 2f, "Pelvis", "Chest", "Head"), "Pelvis", "Chest", "Head");
            Skeleton(Body("LemurianBody", 2f, "LemHips", "LemHead"), "LemHips", "LemHead");
            Addressables.assets["RoR2/Base/Bandit2/Bandit2Body.prefab"] = Skeleton(Body("Bandit2Body", 2f, "Hips", "LeftUpperLeg", "LeftFoot"), "Hips", "LeftUpperLeg", "LeftFoot");
            Addressables.assets["RoR2/Base/Drones/Drone1Body.prefab"] = Skeleton(Body("Drone1Body", 1f, "DroneBase", "DroneGun", "DroneProp"), "DroneBase", "DroneGun", "DroneProp");
            Addressables.assets["RoR2/Base/Drones/Drone2Body.prefab"] = Skeleton(Body("Drone2Body", 1f, "HealBase", "HealArm", "HealEmitter", "HealRing", "HealLight"), "HealBase", "HealArm", "HealEmitter", "HealRing", "HealLight");
            // Allies without an emote skeleton: same mesh as a donor, a skinned turret, a model of mesh
            // renderers, a model with no renderers, a donor's name with another mesh, the seed titan.
            Body("DTGunnerDroneBody", 1f, "DroneBase", "DroneGun", "DroneProp");
            Body("Turret1Body", 1.5f, "TurretBase", "TurretHead");
            var equipment = Body("EquipmentDroneBody", 1f).GetComponent<CharacterBody>().modelLocator.modelTransform;
            Meshes(equipment, "Frame", 2); Meshes(equipment, "Light", 1);
            Body("SquidTurretBody", 1f);
            Body("DTHealingDroneBody", 1f, "HealBase", "Antenna1", "Antenna2", "Antenna3", "Antenna4");
            Body("TitanGoldBody", 6f, "TitanHips", "TitanChest");
            // A skeleton that doesn't work, and one built before its model's mesh, so linked to itself.
            Skeleton(Body("DroneCommanderBody", 1f, "CommanderBase", "CommanderHead"), "CommanderBase", "CommanderHead");
            var mega = Skeleton(Body("MegaDroneBody", 2f), "MegaBase", "MegaWing");
            Skin(mega.GetComponent<CharacterBody>().modelLocator.modelTransform, 2f, "MegaBase", "MegaWing");
        }

        private static AnimationClip Clip(string name, float length, bool loop) => new AnimationClip { name = name, length = length, isLooping = loop };

        private static GameObject Body(string name, float size, params string[] bones) {
            var body = new GameObject(name);
            body.transform.SetParent(prefabs.transform, false);
            var model = new GameObject("mdl" + name).transform;
            model.SetParent(body.transform, false);
            var character = body.AddComponent<CharacterBody>();
            character.modelLocator = body.AddComponent<ModelLocator>();
            character.modelLocator.modelTransform = model;
            character.teamComponent = body.AddComponent<TeamComponent>();
            character.healthComponent = body.AddComponent<HealthComponent>();
            character.bestFitRadius = size / 2f;
            if (bones.Length > 0) Skin(model, size, bones);
            BodyCatalog.Register(body);
            return body;
        }

        // A skinned mesh of the given size over a chain of bones, one above the other.
        private static void Skin(Transform under, float size, params string[] bones) {
            var chain = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++) {
                chain[i] = new GameObject(bones[i]).transform;
                chain[i].SetParent(i == 0 ? under : chain[i - 1], false);
                chain[i].localPosition = new Vector3(0f, size / bones.Length, 0f);
            }
            var mesh = new GameObject("mesh").AddComponent<SkinnedMeshRenderer>();
            mesh.transform.SetParent(under, false);
            mesh.bones = chain;
            mesh.size = new Vector3(size / 2f, size, size / 2f);
        }

        private static void Meshes(Transform under, string name, int count) {
            var part = new GameObject(name);
            part.transform.SetParent(under, false);
            for (int i = 0; i < count; i++) {
                var mesh = new GameObject(name + i).AddComponent<MeshRenderer>();
                mesh.transform.SetParent(part.transform, false);
                mesh.size = new Vector3(0.5f, 0.5f, 0.5f);
            }
        }

        // An emote skeleton made as the emote API makes them: its animator's avatar names the first
        // bone the hips and the last the left foot.
        private static GameObject Skeleton(GameObject body, params string[] bones) {
            var rig = new GameObject(body.name + "Rig");
            var animator = rig.AddComponent<Animator>();
            animator.avatar = new Avatar { humanDescription = new HumanDescription { human = new[] {
                new HumanBone { humanName = "Hips", boneName = bones[0] }, new HumanBone { humanName = "LeftFoot", boneName = bones[^1] } } } };
            float size = body.GetComponent<CharacterBody>().bestFitRadius * 2f;
            Skin(rig.transform, size, bones);
            AnimationReplacements.ApplyAnimationStuff(body, rig, 0, true, false, true).scale = size;
            return body;
        }

        // Loads the plug-in as the mod loader does, beside the emote API and, if asked, the settings mod,
        // then raises the end of loading.
        public static void LoadPlugin(bool settingsMod = true) {
            Chainloader.PluginInfos[EmotesGUID] = new PluginInfo();
            if (settingsMod) Chainloader.PluginInfos[SettingsGUID] = new PluginInfo();
            else Chainloader.PluginInfos.Remove(SettingsGUID);
            if (loader) Object.DestroyImmediate(loader);
            loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<AllAlliesEmotePlugin>();
            RoR2Application.onLoad?.Invoke();
        }

        public static GameObject Prefab(string name) => prefabs.GetComponentsInChildren<CharacterBody>(true).First(b => b.name == name).gameObject;
    }

    // A run: its bodies and masters live under one object, which the next stage destroys.
    public class Stage {
        private static Stage current;
        private static uint netIds;
        private readonly GameObject root = new GameObject("Stage");
        public readonly CharacterMaster player, otherPlayer;

        public Stage(bool secondPlayer = false) {
            if (current != null) Object.DestroyImmediate(current.root);
            current = this;
            root.AddComponent<Run>();
            player = Player("Player1");
            LocalUserManager.readOnlyLocalUsersList.Clear();
            LocalUserManager.readOnlyLocalUsersList.Add(new LocalUser { cachedMaster = player });
            if (secondPlayer) otherPlayer = Player("Player2");
        }

        private CharacterMaster Player(string name) {
            var body = Spawn("CommandoBody", null);
            body.master.name = name;
            body.isPlayerControlled = true;
            var controller = body.master.gameObject.AddComponent<PlayerCharacterMasterController>();
            controller.master = body.master;
            body.master.playerCharacterMasterController = controller;
            return body.master;
        }

        public CharacterBody Spawn(string name, CharacterMaster owner, TeamIndex team = TeamIndex.Player) {
            var body = Object.Instantiate(Host.Prefab(name), root.transform).GetComponent<CharacterBody>();
            var master = new GameObject(name + "Master").AddComponent<CharacterMaster>();
            master.transform.SetParent(root.transform, false);
            master.inventory = master.gameObject.AddComponent<Inventory>();
            master.minionOwnership = master.gameObject.AddComponent<MinionOwnership>();
            master.minionOwnership.ownerMaster = owner;
            master.body = body;
            body.master = master;
            body.teamComponent.teamIndex = team;
            body.netId = new NetworkInstanceId(++netIds);
            return body;
        }

        public void Emote(CharacterMaster who, string clip, int variant = -2) =>
            new SyncAnimationToServer(who.GetBody().netId, clip, variant).Send(NetworkDestination.Server);

        public void Step(int frames) { for (int i = 0; i < frames; i++) Engine.Step(); }
    }
}

/*
 * Makes each player's non-player allies copy whatever emote that player is playing through the
 * emotes API. Game events feed the static Allies class: body starts and emote changes update its
 * bookkeeping, Update runs Tick, and LateUpdate runs KeepInStep. Tick rescans allies every quarter
 * second and sends each local user's current clip to that user's allies as sync messages to the
 * server. KeepInStep then aligns each ally's animator with its owner's. A Harmony prefix mutes
 * sound events from ally skeletons in the silenced set, and allies with no skeleton get an
 * AllyDance component that moves their model to a beat instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using EmotesAPI;

namespace AllAlliesEmote {
    [BepInDependency(EmotesGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ModSettings.RiskOfOptionsGUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, Name, Version)]
    public class AllAlliesEmotePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.tellato.allalliesemote";
        public const string Name = "All Allies Emote";
        public const string Version = "1.0.1";
        private const string EmotesGUID = "com.weliveinasociety.CustomEmotesAPI";

        /// <summary>
        /// Static so that the static Allies, AllyAudio and AllyDance classes can read the settings
        /// without a plugin instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> alliesEmote, fallbackDance, allyAudio;

        private void Awake() {
            Log = Logger;

            alliesEmote = Config.Bind("General", "Allies emote with you", true,
                "When you emote, all of your allies (drones, turrets, item pets...) emote with you. Teammates and their allies are never affected.");
            fallbackDance = Config.Bind("General", "Dance for allies without emotes", true,
                "Allies that can't be given an emote skeleton (rare: ones without a skinned model) bob and sway to the beat instead.");
            allyAudio = Config.Bind("General", "Ally emote sounds", false,
                "Let each ally play its own copy of an emote's sound (for emotes whose sound isn't shared). Off, only you are heard.");

            // Risk of Options is a soft dependency, so the settings registration runs only when
            // that plugin is loaded.
            if (Chainloader.PluginInfos.ContainsKey(ModSettings.RiskOfOptionsGUID)) {
                ModSettings.Register();
            }

            // Applies only the patches declared in AllyAudio, not every patch in the assembly.
            new Harmony(GUID).PatchAll(typeof(AllyAudio));

            // The handler catches and logs any exception, so a failure here only gets logged.
            RoR2Application.onLoad += () => {
                try { AllyRigs.RelinkAll(); }
                catch (Exception ex) { Logger.LogError("Emote skeleton repair failed: " + ex); }
            };

            CharacterBody.onBodyStartGlobal += Allies.OnBodyStart;
            CustomEmotesAPI.animChanged += Allies.OnAnimChanged;
        }

        /// <summary>
        /// Both per-frame hooks do nothing outside a run, because allies exist only in a run.
        /// </summary>
        private void Update() { if (Run.instance) Allies.Tick(); }
        private void LateUpdate() { if (Run.instance) Allies.KeepInStep(); }
    }

    internal static class AllyAudio {
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent), typeof(string), typeof(GameObject))]
        [HarmonyPrefix]
        private static bool PostEvent(GameObject __1, ref uint __result) {
            if (__1 && !AllAlliesEmotePlugin.allyAudio.Value && Allies.silenced.Contains(__1)) { __result = 0u; return false; }
            return true;
        }
    }

    internal static class Allies {
        /// <summary>
        /// One tracked ally: its body, the player it ultimately belongs to, and its emote skeleton,
        /// which is null when the ally has none.
        /// </summary>
        private struct Ally { public CharacterBody body; public CharacterMaster owner; public BoneMapper mapper; }

        private static readonly List<Ally> allies = new List<Ally>();
        internal static readonly HashSet<GameObject> silenced = new HashSet<GameObject>();
        private static readonly Dictionary<CharacterBody, BoneMapper> mappers = new Dictionary<CharacterBody, BoneMapper>();
        /// <summary>
        /// The last clip sent to each ally, together with the owner's emote-change count at that
        /// moment, so Mirror resends when either value changes.
        /// </summary>
        private static readonly Dictionary<CharacterBody, (string clip, int count)> sent = new Dictionary<CharacterBody, (string, int)>();
        /// <summary>
        /// For each player, the number of emote changes so far and the unscaled time of the latest
        /// one.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, (int count, float time)> ownerStarts = new Dictionary<CharacterMaster, (int, float)>();
        /// <summary>
        /// Maps an ally skeleton to the frame number on which it started an emote.
        /// </summary>
        private static readonly Dictionary<BoneMapper, int> justStarted = new Dictionary<BoneMapper, int>();
        private static readonly Dictionary<CharacterMaster, int> seeds = new Dictionary<CharacterMaster, int>();
        private const float ScanInterval = 0.25f;
        private const string TurretTauntGUID = "com.kanggamming.EngineerTurretTaunt";
        /// <summary>
        /// With the turret taunt plugin loaded, mirroring waits 0.2 seconds after the owner's
        /// change, and an ally that already plays the clip by itself is left alone.
        /// </summary>
        private static float MirrorDelay => Chainloader.PluginInfos.ContainsKey(TurretTauntGUID) ? 0.2f : 0f;
        private static float nextScan;

        /// <summary>
        /// Walks up minion ownership for at most 8 levels and returns the first player master it
        /// finds. A drone owned by a turret owned by a player resolves to that player. A chain that
        /// ends without a player gives null, unless the body is a seed titan with no owner at all,
        /// which goes to SeedOwner.
        /// </summary>
        public static CharacterMaster OwnerOf(CharacterBody body) {
            var master = body ? body.master : null;
            if (!master || master.playerCharacterMasterController) return null; // players are never minions
            for (int i = 0; i < 8; ++i) {
                var owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                if (!owner) return IsSeedTitan(body) && master == body.master ? SeedOwner() : null;
                if (owner.playerCharacterMasterController) return owner;
                master = owner;
            }
            return null;
        }

        private static bool IsSeedTitan(CharacterBody body) =>
            body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player
            && body.bodyIndex != BodyIndex.None && body.bodyIndex == BodyCatalog.FindBodyIndex("TitanGoldBody");

        /// <summary>
        /// Records the seed count of each player who holds seeds. The map is cleared only when no
        /// seed titan is alive, so while titans live, earlier holders stay recorded even if their
        /// count drops to zero.
        /// </summary>
        private static void CountSeeds() {
            var item = RoR2Content.Items.TitanGoldDuringTP;
            if (!item) return;
            bool anySeed = false;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && IsSeedTitan(body)) { anySeed = true; break; }
            if (!anySeed) seeds.Clear();
            foreach (var pcmc in PlayerCharacterMasterController.instances) {
                var p = pcmc ? pcmc.master : null;
                int n = p && p.inventory ? p.inventory.GetItemCountEffective(item) : 0;
                if (n > 0) seeds[p] = n;
            }
        }

        // The lone player of a run always counts as holding the seeds
        private static bool HoldsSeeds(CharacterMaster player) =>
            seeds.TryGetValue(player, out var n) && n > 0 || PlayerCharacterMasterController.instances.Count == 1;

        // A seed holder who starts emoting leads the titans until they stop; the last leader keeps them meanwhile.
        private static CharacterMaster titanLeader, titanLastLeader;

        /// <summary>
        /// Only the first seed holder to start an emote becomes leader. Stopping clears the leader
        /// only when the player who stops is the leader, and titanLastLeader keeps the previous
        /// leader.
        /// </summary>
        private static void TitanLeaderEmote(CharacterMaster player, string newAnimation) {
            if (!HoldsSeeds(player)) return;
            if (newAnimation != "none") { if (!titanLeader) titanLeader = titanLastLeader = player; }
            else if (player == titanLeader) titanLeader = null;
        }

        /// <summary>
        /// Tries these in order: the current leader, the last leader, the player with the most
        /// seeds, and then the only player. With seeds {A:1, B:3} and no leader, B is chosen; on a
        /// tie the first one found is kept.
        /// </summary>
        private static CharacterMaster SeedOwner() {
            if (titanLeader) return titanLeader;
            if (titanLastLeader) return titanLastLeader;
            CharacterMaster owner = null;
            int best = 0;
            foreach (var kv in seeds) if (kv.Key && kv.Key.playerCharacterMasterController && kv.Value > best) { owner = kv.Key; best = kv.Value; }
            if (owner) return owner;
            return PlayerCharacterMasterController.instances.Count == 1 ? PlayerCharacterMasterController.instances[0].master : null;
        }

        public static string ClipOf(CharacterMaster player) =>
            ClipOf(MapperOf(player ? player.GetBody() : null));

        /// <summary>
        /// "none" is the marker for no emote everywhere in this class. A missing skeleton or an
        /// unnamed clip both count as none.
        /// </summary>
        private static string ClipOf(BoneMapper mapper) =>
            mapper && mapper.currentClip != null && !string.IsNullOrEmpty(mapper.currentClipName) ? mapper.currentClipName : "none";

        /// <summary>
        /// The cache check also rejects destroyed skeletons. The search includes inactive children,
        /// and a failed lookup is not cached, so it is retried on every call.
        /// </summary>
        private static BoneMapper MapperOf(CharacterBody body) {
            if (!body) return null;
            if (mappers.TryGetValue(body, out var cached) && cached) return cached;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var mapper = model ? model.GetComponentInChildren<BoneMapper>(true) : null;
            if (mapper) mappers[body] = mapper;
            return mapper;
        }

        public static void OnBodyStart(CharacterBody body) {
            // Only player-team bodies that are neither player masters nor player-controlled pass
            // this filter.
            if (!body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player) return;
            if (body.master && body.master.playerCharacterMasterController) return;
            if (body.isPlayerControlled) return;
            AllyRigs.ReplaceBroken(body);
            AllyRigs.Ensure(body);
        }

        public static void OnAnimChanged(string newAnimation, BoneMapper mapper) {
            var body = mapper ? mapper.mapperBody : null;
            if (!body) return;
            if (body.master && body.master.playerCharacterMasterController) {
                ownerStarts.TryGetValue(body.master, out var old);
                // The count also goes up for "none" and for a repeat of the same clip, which lets
                // Mirror resend when an emote is restarted.
                ownerStarts[body.master] = (old.count + 1, Time.unscaledTime);
                TitanLeaderEmote(body.master, newAnimation);
            } else if (newAnimation != "none") {
                // Lets KeepInStep snap a freshly started ally onto its owner's beat
                justStarted[mapper] = Time.frameCount;
            }
        }

        // Keeps each ally's emote clip in time with its owner's
        public static void KeepInStep() {
            // Does nothing unless the ally and its owner play the same named clip and the owner's
            // state has a positive length.
            foreach (var ally in allies) {
                var mapper = ally.mapper;
                if (!mapper || !mapper.a2 || !mapper.mapperBody) continue;
                string clip = ClipOf(mapper);
                var source = clip == "none" ? null : MapperOf(ally.owner ? ally.owner.GetBody() : null);
                if (!source || !source.a2 || ClipOf(source) != clip) continue;
                var state = source.a2.GetCurrentAnimatorStateInfo(0);
                if (state.IsName("none") || state.length <= 0f) continue;
                // Copies the owner's playback speed, so ally and owner advance at the same rate
                // between corrections.
                mapper.a2.speed = source.a2.speed;
                var cur = mapper.a2.GetCurrentAnimatorStateInfo(0);
                // A skeleton in justStarted skips both the state check and the drift check.
                if (justStarted.ContainsKey(mapper)) {
                    // A freshly started ally always lands on the owner's beat
                } else if (cur.fullPathHash != state.fullPathHash) continue;
                else {
                    // The drift is measured in normalized time. For looping states it wraps to the
                    // nearest cycle: 3.02 against 1.98 gives 1.04, which wraps to 0.04. With a
                    // 2-second clip that is 0.08 s, more than the 0.05 s tolerance, so the ally is
                    // snapped.
                    float d = cur.normalizedTime - state.normalizedTime;
                    if (state.loop) d -= Mathf.Round(d);
                    if (Mathf.Abs(d) * state.length < 0.05f) continue;
                }
                // Jumps to the owner's position plus one frame of the owner's progress. At
                // deltaTime 0.016, speed 1 and length 2, that adds 0.008.
                mapper.a2.Play(state.fullPathHash, 0, state.normalizedTime + Time.deltaTime * source.a2.speed / state.length);
                justStarted.Remove(mapper);
            }
            // Drops entries for destroyed skeletons or entries older than 30 frames, so a late
            // match does not force a snap long after the start.
            if (justStarted.Count > 0) foreach (var m in justStarted.Where(kv => !kv.Key || Time.frameCount - kv.Value > 30).Select(kv => kv.Key).ToList()) justStarted.Remove(m);
        }

        public static void Tick() {
            // Uses unscaled time, so rescanning continues even when the time scale is zero.
            // Mirroring runs every frame for each local user.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + ScanInterval; Scan(); }
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedMaster) Mirror(user.cachedMaster);
        }

        private static void Scan() {
            // Rebuilds the ally list and the silenced set from scratch on each pass. The two
            // caches only drop keys whose bodies are destroyed.
            allies.Clear(); silenced.Clear();
            Forget(mappers); Forget(sent);
            CountSeeds();

            foreach (var body in CharacterBody.readOnlyInstancesList) {
                var owner = OwnerOf(body);
                if (!owner) continue;
                AllyRigs.Ensure(body);
                var mapper = MapperOf(body);
                allies.Add(new Ally { body = body, owner = owner, mapper = mapper });
                if (mapper) {
                    // Silences the skeleton's object, which is the object that AllyAudio compares
                    // against.
                    silenced.Add(mapper.gameObject);
                    if (!mapper.GetComponent<RigAnchor>()) mapper.gameObject.AddComponent<RigAnchor>().mapper = mapper;
                } else if (AllAlliesEmotePlugin.fallbackDance.Value && body.modelLocator && body.modelLocator.modelTransform) {
                    var dance = body.GetComponent<AllyDance>();
                    if (!dance) dance = body.gameObject.AddComponent<AllyDance>();
                    dance.owner = owner;
                }
            }
        }

        /// <summary>
        /// Collects the keys first, because removing entries while enumerating Keys would throw.
        /// </summary>
        private static void Forget<T>(Dictionary<CharacterBody, T> map) {
            var gone = new List<CharacterBody>();
            foreach (var key in map.Keys) if (!key) gone.Add(key);
            foreach (var key in gone) map.Remove(key);
        }

        private static void Mirror(CharacterMaster player) {
            var bodyMapper = MapperOf(player.GetBody());
            // With the option off, the target becomes none, which stops allies that were sent an
            // emote.
            string target = AllAlliesEmotePlugin.alliesEmote.Value ? ClipOf(bodyMapper) : "none";
            ownerStarts.TryGetValue(player, out var start);
            foreach (var ally in allies) {
                if (ally.owner != player || !ally.mapper || !ally.body || !ally.mapper.mapperBody) continue;
                sent.TryGetValue(ally.body, out var prev);
                // Skips when both the clip and the owner's change count match what was last sent.
                if (prev.clip == target && prev.count == start.count) continue;
                string wasPlaying = ClipOf(ally.mapper);
                if (target == "none") {
                    // Sends a stop only when this ally was sent a real clip and still plays
                    // something.
                    if (prev.clip != null && prev.clip != "none" && wasPlaying != "none") Send(ally.body, "none");
                    // Nothing is recorded for an ally never sent anything, so it still counts as such.
                    if (prev.clip != null) sent[ally.body] = (target, start.count);
                    continue;
                }
                if (Time.unscaledTime - start.time < MirrorDelay) continue;
                if (MirrorDelay > 0 && wasPlaying == target && prev.clip == null) {
                    // Already playing this clip on its own; leave it be
                    sent[ally.body] = (target, start.count);
                    continue;
                }
                // The variant is taken from the owner's skeleton, so the ally plays the same
                // alternative clip as the owner.
                Send(ally.body, target, Variant(bodyMapper));
                sent[ally.body] = (target, start.count);
            }
        }

        // Index of the owner's current clip variant, or -2 when there is none to pick
        private static int Variant(BoneMapper mapper) {
            var clip = mapper ? mapper.currentClip : null;
            // A clip with fewer than two alternatives has nothing to choose between.
            if (clip == null || clip.clip == null || clip.clip.Length < 2) return -2;
            var oc = mapper.a2.runtimeAnimatorController as AnimatorOverrideController;
            if (oc == null) return -2;
            // Matches each active override against the primary clips, then the secondary clips,
            // and returns the index of the first match.
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(); oc.GetOverrides(overrides);
            foreach (var kv in overrides) {
                if (!kv.Value) continue;
                for (int i = 0; i < clip.clip.Length; i++)
                    if (clip.clip[i] == kv.Value || (clip.secondaryClip != null && i < clip.secondaryClip.Length && clip.secondaryClip[i] == kv.Value)) return i;
            }
            return -2;
        }

        private static void Send(CharacterBody body, string clip, int variant = -2) {
            // Passes the body's network id to the server; -2 means no variant.
            new SyncAnimationToServer(body.netId, clip, variant).Send(R2API.Networking.NetworkDestination.Server);
        }
    }

    // Bobs and sways an ally's model to a steady beat while its owner emotes, for allies
    // without an emote skeleton. Runs late so it offsets from the frame's final pose.
    [DefaultExecutionOrder(10000)]
    internal class AllyDance : MonoBehaviour {
        private const float BeatsPerSecond = 2f;
        private const float BlendSpeed = 4f;
        public CharacterMaster owner;
        private CharacterBody body;
        private Transform model;
        /// <summary>
        /// Base is the pose read before offsetting; applied is the pose that was written, used to
        /// detect whether anything else moved the model.
        /// </summary>
        private Vector3 basePosition, appliedPosition;
        private Quaternion baseRotation, appliedRotation;
        private bool applied;
        private float weight;
        private int style;
        private string clip;

        private void Awake() => body = GetComponent<CharacterBody>();

        private void LateUpdate() {
            var current = body.modelLocator ? body.modelLocator.modelTransform : null;
            // On a new model the stored base belongs to the old one, so it must not be restored.
            if (current != model) { model = current; applied = false; }
            if (!model) return;

            // Undo last frame's offset if nothing else has moved the model since
            if (applied && model.localPosition == appliedPosition && model.localRotation == appliedRotation)
                model.SetLocalPositionAndRotation(basePosition, baseRotation);
            applied = false;

            string playing = Allies.ClipOf(owner);
            bool dance = playing != "none" && AllAlliesEmotePlugin.alliesEmote.Value
                      && AllAlliesEmotePlugin.fallbackDance.Value && body.healthComponent && body.healthComponent.alive;
            // The weight moves by 4 per second, so the dance fades in or out over 0.25 seconds.
            weight = Mathf.MoveTowards(weight, dance ? 1f : 0f, Time.deltaTime * BlendSpeed);
            if (weight <= 0f) return;

            // The style is picked only when the clip changes, from the clip name's hash mod 3.
            // Until then it stays 0, the sway style.
            if (dance && playing != clip) { clip = playing; style = (int)((uint)clip.GetHashCode() % 3u); }

            // ~120 BPM beat; amplitude follows body size
            float scale = Mathf.Clamp(body.bestFitRadius, 0.5f, 4f);
            // Phase advances 2 per second. The pulse peaks once per phase unit, every 0.5 s, and
            // the sway completes a cycle every 4 units, which is 2 s.
            float phase = Time.time * BeatsPerSecond;
            float pulse = Mathf.Abs(Mathf.Sin(Mathf.PI * phase));            // up-down impact on every beat
            float sway = Mathf.Sin(Mathf.PI * phase * 0.5f);                 // left-right, every other beat
            float height; Quaternion rot;
            switch (style) {
            case 0:  // sway
                height = 0.15f * pulse;
                rot = Quaternion.Euler(0f, 25f * sway, 10f * Mathf.Sin(Mathf.PI * phase)); break;
            case 1:  // spin
                height = 0.10f * pulse;
                // Spins at 270 degrees per second, wrapped to 0–360.
                rot = Quaternion.Euler(0f, Time.time * 270f % 360f, 0f); break;
            default: // bounce
                height = 0.05f * pulse;
                rot = Quaternion.Euler(-20f * pulse, 0f, 8f * sway); break;
            }
            // Reads the base from this frame's pose after the earlier restore, so the offsets do
            // not pile up over frames.
            basePosition = model.localPosition; baseRotation = model.localRotation;
            // Lifts the model along its own up axis. For the sway style at a pulse of 1, a radius
            // of 2 and a weight of 1, that is 0.15 × 2 = 0.3 units.
            appliedPosition = basePosition + baseRotation * (Vector3.up * height * scale * weight);
            appliedRotation = baseRotation * Quaternion.Slerp(Quaternion.identity, rot, weight);
            model.SetLocalPositionAndRotation(appliedPosition, appliedRotation);
            applied = true;
        }

        private void OnDisable() {
            // Give the base back only if nothing has moved the model since we last wrote it
            if (applied && model && model.localPosition == appliedPosition && model.localRotation == appliedRotation)
                model.SetLocalPositionAndRotation(basePosition, baseRotation);
            applied = false;
        }
    }
}

// The start: loads the plug-in in the host, starts a run with the local player, a second player and
// allies, then plays the emotes named on the command line in turn (default: Dance none), printing
// what each ally does.
using System;
using System.Collections.Generic;
using System.Linq;
using AllAlliesEmote;
using RoR2;
using UnityEngine;

namespace Example {
    public static class Program {
        public static void Main(string[] args) {
            Host.LoadPlugin();
            var stage = new Stage(secondPlayer: true);
            // A single TitanGoldDuringTP item is put on the player's inventory, where the stub
            // inventory reports it as a count of 1.
            stage.player.inventory.GiveItem(RoR2Content.Items.TitanGoldDuringTP, 1);
            var drone = stage.Spawn("DTGunnerDroneBody", stage.player);
            // The second drone is owned by the first drone's master, so its owner is itself a
            // minion of the player.
            var allies = new List<CharacterBody> { drone, stage.Spawn("Drone1Body", drone.master) };
            foreach (var name in new[] { "Turret1Body", "EquipmentDroneBody", "SquidTurretBody", "DroneCommanderBody", "MegaDroneBody" })
                allies.Add(stage.Spawn(name, stage.player));
            // The gold titan has no owner master, so it is listed by its team, Player.
            allies.Add(stage.Spawn("TitanGoldBody", null));
            allies.Add(stage.Spawn("Drone1Body", stage.otherPlayer));
            // A Monster-team Lemurian with no owner, and another Drone1Body owned by the second
            // player above, sit next to the local player's allies.
            allies.Add(stage.Spawn("LemurianBody", null, TeamIndex.Monster));
            // The rest positions below are taken only after these 20 frames.
            stage.Step(20);

            // Where each ally's moving parts rest: its model's skinned bones, or the model.
            var parts = allies.ToDictionary(a => a, a => Mapper(a) ? Mapper(a).smr2.bones.Where(b => !b.IsChildOf(Mapper(a).transform)).ToArray() : new[] { a.modelLocator.modelTransform });
            // Holds the world position of each part in the same order as parts, so line-by-line
            // index i pairs a part with its own start.
            var start = parts.ToDictionary(p => p.Key, p => p.Value.Select(t => t.position).ToArray());
            // "none" is not a registered emote, so BoneMapper.Play turns it into a stop; any
            // unknown name on the command line does the same.
            foreach (var emote in args.Length > 0 ? args : new[] { "Dance", "none" }) {
                var moved = allies.ToDictionary(a => a, a => 0f);
                // A count taken before the emote, so only the sounds posted after it are printed
                // at the end.
                int sounds = AkSoundEngine.played.Count;
                Console.WriteLine($"== the player plays {emote}");
                // The default variant -2 lets the receiving skeleton pick a variant with its
                // seeded random.
                stage.Emote(stage.player, emote);
                for (int frame = 0; frame < 60; frame++) {
                    stage.Step(1);
                    // Each ally keeps the largest distance any of its parts has reached from its
                    // start over the 60 frames.
                    foreach (var a in allies) moved[a] = Math.Max(moved[a], parts[a].Select((t, i) => Vector3.Distance(t.position, start[a][i])).Max());
                }
                var own = stage.player.GetBody().modelLocator.modelTransform.GetComponentInChildren<BoneMapper>(true);
                // After "none" the time stays 0.000, since the stub animator only advances a state
                // that is not "none".
                Console.WriteLine($"  player: {Clip(own)}, time {own.a2.GetCurrentAnimatorStateInfo(0).normalizedTime:0.000}");
                foreach (var a in allies) {
                    var mapper = Mapper(a);
                    string owner = a.master.minionOwnership.ownerMaster ? a.master.minionOwnership.ownerMaster.name : a.teamComponent.teamIndex + " team";
                    string what = !mapper ? "no skeleton, dance moved the model"
                        : $"{Clip(mapper)}, time {mapper.a2.GetCurrentAnimatorStateInfo(0).normalizedTime:0.000}, skeleton {mapper.name}{(mapper.GetComponent<RigAnchor>()?.follow ? " (generated)" : "")}, bones moved";
                    // Exact equality, so even a tiny leftover offset prints as not at rest.
                    bool rest = parts[a].Select((t, i) => t.position == start[a][i]).All(x => x);
                    Console.WriteLine($"  {a.name} ({owner}): {what} up to {moved[a]:0.000} m, {(rest ? "at rest" : "not at rest")}");
                }
                Console.WriteLine("  sounds: " + string.Join(", ", AkSoundEngine.played.Skip(sounds).Select(s => $"{s.sound} on {s.target.name}")));
            }
        }

        /// <summary>
        /// Searches inactive children too and gives the first BoneMapper under the model, or null
        /// when there is none.
        /// </summary>
        internal static BoneMapper Mapper(CharacterBody body) => body.modelLocator.modelTransform.GetComponentInChildren<BoneMapper>(true);

        // The clip and the variant that the animator plays.
        internal static string Clip(BoneMapper mapper) {
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            (mapper.a2.runtimeAnimatorController as AnimatorOverrideController)?.GetOverrides(overrides);
            // Without an override controller the list stays empty, so the default pair gives empty
            // brackets; a Dance playing variant 1 prints "Dance (Dance_B)".
            return mapper.currentClipName == "none" ? "none" : $"{mapper.currentClipName} ({overrides.FirstOrDefault().Value?.name})";
        }
    }
}

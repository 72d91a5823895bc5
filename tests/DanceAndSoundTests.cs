/*
 * Tests the fallback dance that moves the model of an ally without an emote skeleton, how that
 * dance fades out, and how the settings switch it off: alliesEmote, fallbackDance and allyAudio.
 * Sound posts are read back from AkSoundEngine.played.
 */
using System.Linq;
using AllAlliesEmote;
using Example;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;
using static Tests.Run;

namespace Tests {
    public class DanceAndSoundTests {
        // Whether the ally's model stood at its base pose in every one of the frames stepped.
        private static bool StaysAt(Stage stage, CharacterBody ally, int frames) {
            var model = ally.modelLocator.modelTransform;
            var (position, rotation) = (model.localPosition, model.localRotation);
            bool still = true;
            for (int i = 0; i < frames; i++) {
                stage.Step(1);
                // &= keeps a single moved frame from being hidden by later frames back at the
                // pose; both == operators compare within a small tolerance.
                still &= model.localPosition == position && model.localRotation == rotation;
            }
            return still;
        }

        [Fact]
        public void AnAllyWithoutASkeletonDancesWhileItsOwnerEmotes() {
            var stage = New();
            var squid = stage.Spawn("SquidTurretBody", stage.player);
            var dead = stage.Spawn("SquidTurretBody", stage.player);
            // The dead ally is checked below to stay still while the live one dances.
            dead.healthComponent.alive = false;
            stage.Step(15);
            var model = squid.modelLocator.modelTransform;
            var (position, rotation) = (model.localPosition, model.localRotation);
            stage.Emote(stage.player, "Dance");
            // StaysAt runs the frames itself, so this is 30 frames of dancing, and the dead ally
            // then gets one more frame.
            Assert.False(StaysAt(stage, squid, 30));
            Assert.True(StaysAt(stage, dead, 1));
            stage.Emote(stage.player, "none");
            stage.Step(15);
            // Fifteen frames after the stop, the model is back at its base pose.
            Assert.True(model.localPosition == position && model.localRotation == rotation);

            // With the fallback off, the squid has no emote to play. Turning it back on while
            // alliesEmote is off must still keep it still, so each setting is checked on its own.
            AllAlliesEmotePlugin.fallbackDance.Value = false;
            stage.Emote(stage.player, "Dance");
            Assert.True(StaysAt(stage, squid, 30));
            AllAlliesEmotePlugin.fallbackDance.Value = true;
            AllAlliesEmotePlugin.alliesEmote.Value = false;
            Assert.True(StaysAt(stage, squid, 30));
        }

        [Fact]
        public void TheDanceFadesOutAndLeavesAModelMovedByOthersWhereItIs() {
            var stage = New();
            var squid = stage.Spawn("SquidTurretBody", stage.player);
            var model = squid.modelLocator.modelTransform;
            var (position, rotation) = (model.localPosition, model.localRotation);
            stage.Step(15);
            stage.Emote(stage.player, "Dance");
            stage.Step(30);
            stage.Emote(stage.player, "none");
            // Over several frames, as on one frame the beat's offset may be zero.
            stage.Step(1);
            // The model still moves in the frames after the stop, so the dance fades out rather
            // than cutting off.
            Assert.False(StaysAt(stage, squid, 3));
            stage.Step(12);
            // Thirteen frames after the stop, the fade is over and the base pose is restored.
            Assert.True(model.localPosition == position && model.localRotation == rotation);

            stage.Emote(stage.player, "Dance");
            stage.Step(10);
            // Something else moves the model mid-dance. After the fade it stays at (5, 0, 0)
            // instead of being pulled back to the pose saved at the start.
            model.localPosition = new Vector3(5f, 0f, 0f);
            stage.Step(1);
            stage.Emote(stage.player, "none");
            stage.Step(20);
            Assert.Equal(new Vector3(5f, 0f, 0f), model.localPosition);
        }

        [Fact]
        public void AlliesEmoteSoundsAreMutedUnlessTheSettingAllowsThem() {
            var stage = New();
            var drone = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            int before = AkSoundEngine.played.Count;
            stage.Emote(stage.player, "Dance");
            stage.Step(2);
            // Only posts made since this emote started count.
            var heard = AkSoundEngine.played.Skip(before).Select(p => p.target).ToList();
            Assert.Contains(Mapper(stage.player.GetBody()).gameObject, heard);
            Assert.DoesNotContain(Mapper(drone).gameObject, heard);
            // A direct post on the muted drone's mapper is blocked as well and returns 0.
            Assert.Equal(0u, AkSoundEngine.PostEvent("Play_Dance", Mapper(drone).gameObject));

            AllAlliesEmotePlugin.allyAudio.Value = true;
            before = AkSoundEngine.played.Count;
            // With allyAudio on, the next emote's sound is posted on the drone's mapper too.
            stage.Emote(stage.player, "Wave");
            stage.Step(2);
            Assert.Contains(Mapper(drone).gameObject, AkSoundEngine.played.Skip(before).Select(p => p.target));
        }

        [Fact]
        public void ACheckboxSwitchesItsSettingInTheRunningGame() {
            // The list is cleared before loading so that Single below finds just the checkbox this
            // load registered.
            ModSettingsManager.options.Clear();
            Host.LoadPlugin();
            var stage = New();
            var drone = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            stage.Emote(stage.player, "Dance");
            stage.Step(2);
            Assert.StartsWith("Dance", Clip(drone));
            // Unticking the checkbox writes straight to the config entry, and two frames later the
            // drone has stopped.
            ModSettingsManager.options.Single(o => o.entry == AllAlliesEmotePlugin.alliesEmote).Checked = false;
            Assert.False(AllAlliesEmotePlugin.alliesEmote.Value);
            stage.Step(2);
            Assert.Equal("none", Clip(drone));
        }
    }
}

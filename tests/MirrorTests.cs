/*
 * Covers which allies copy a player's emote. Ownership chains through minion masters via
 * Allies.OwnerOf, including the gold titan's owner. Also covers resends and stops, the alliesEmote
 * setting, and the delay when a turret taunt plug-in is listed. A clip reads "Emote (variant)",
 * and "none" means no emote.
 */
using AllAlliesEmote;
using BepInEx;
using BepInEx.Bootstrap;
using EmotesAPI;
using Example;
using RoR2;
using Xunit;
using static Tests.Run;

namespace Tests {
    public class MirrorTests {
        [Fact]
        public void AlliesOfThePlayerPlayItsEmoteAndVariant() {
            var stage = New(secondPlayer: true);
            var drone = stage.Spawn("Drone1Body", stage.player);
            var dronesDrone = stage.Spawn("Drone1Body", drone.master);
            var enemy = stage.Spawn("LemurianBody", null, TeamIndex.Monster);
            var teammates = stage.Spawn("Drone1Body", stage.otherPlayer);
            stage.Step(15);
            // Variant 1 gives Dance_B. The drone's own drone follows through two links, while the
            // monster and the other player's drone are left as they are.
            stage.Emote(stage.player, "Dance", 1);
            stage.Step(3);
            Assert.Equal("Dance (Dance_B)", Clip(drone));
            Assert.Equal("Dance (Dance_B)", Clip(dronesDrone));
            Assert.Equal("none", Clip(enemy));
            Assert.Equal("none", Clip(teammates));
        }

        [Fact]
        public void OwnershipEndsAtAPlayerWithinEightLinks() {
            var stage = New();
            var a = stage.Spawn("Drone1Body", stage.player);
            var b = stage.Spawn("Drone1Body", a.master);
            // b is owned through a, and a's owner is the player.
            Assert.Equal(stage.player, Allies.OwnerOf(b));
            // a cycle ends with no owner
            a.master.minionOwnership.ownerMaster = b.master;
            Assert.Null(Allies.OwnerOf(b));
            // nine links are too many, eight are not
            var chain = stage.Spawn("Drone1Body", stage.player);
            // chain starts one link from the player, and seven more drones make eight links, so
            // the owner is still found. One more drone makes nine.
            for (int i = 0; i < 7; i++) chain = stage.Spawn("Drone1Body", chain.master);
            Assert.Equal(stage.player, Allies.OwnerOf(chain));
            Assert.Null(Allies.OwnerOf(stage.Spawn("Drone1Body", chain.master)));
            // players are never minions
            stage.player.minionOwnership.ownerMaster = a.master;
            Assert.Null(Allies.OwnerOf(stage.player.GetBody()));
        }

        [Fact]
        public void TheSeedTitanFollowsTheLonePlayerThenItsLeadingHolder() {
            var stage = New();
            // Spawned with no master, on a stage with one player, the titan is credited to that
            // player; on the monster team it has no owner.
            var titan = stage.Spawn("TitanGoldBody", null);
            Assert.Equal(stage.player, Allies.OwnerOf(titan));
            Assert.Null(Allies.OwnerOf(stage.Spawn("TitanGoldBody", null, TeamIndex.Monster)));

            stage = New(secondPlayer: true);
            titan = stage.Spawn("TitanGoldBody", null);
            stage.Step(15);
            // With two players and no one holding the item, the titan has no owner.
            Assert.Null(Allies.OwnerOf(titan));
            stage.player.inventory.GiveItem(RoR2Content.Items.TitanGoldDuringTP, 1);
            // The other player holds more stacks, so they own the titan before anyone emotes.
            stage.otherPlayer.inventory.GiveItem(RoR2Content.Items.TitanGoldDuringTP, 2);
            stage.Step(15);
            Assert.Equal(stage.otherPlayer, Allies.OwnerOf(titan));
            // the holder who starts first leads until they stop, and stays the last leader
            stage.Emote(stage.player, "Dance");
            stage.Emote(stage.otherPlayer, "Wave");
            stage.Step(15);
            Assert.Equal(stage.player, Allies.OwnerOf(titan));
            Assert.StartsWith("Dance", Clip(titan));
            stage.Emote(stage.player, "none");
            stage.Step(15);
            Assert.Equal(stage.player, Allies.OwnerOf(titan));
            Assert.Equal("none", Clip(titan));
        }

        [Fact]
        public void AReplayIsResentAndAStopOnlyStopsWhatWasSent() {
            var stage = New();
            var ally = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            stage.Emote(ally.master, "Wave");
            stage.Step(10);
            Assert.StartsWith("Wave", Clip(ally));
            int starts = 0;
            // Counts emote starts on the ally's mapper only.
            CustomEmotesAPI.AnimationChanged count = (clip, mapper) => { if (mapper == Mapper(ally)) starts++; };
            CustomEmotesAPI.animChanged += count;
            stage.Emote(stage.player, "Dance");
            stage.Step(30);
            stage.Emote(stage.player, "Dance");
            stage.Step(2);
            CustomEmotesAPI.animChanged -= count;
            // There are two starts, one for the first Dance and one for the replay; the 30 frames
            // in between send nothing more.
            Assert.Equal(2, starts);
            stage.Emote(stage.player, "none");
            stage.Step(2);
            // The stop ends the ally's emote because the ally is playing what the player sent.
            Assert.Equal("none", Clip(ally));
            // an ally that emotes on its own is left alone by a player who isn't emoting
            stage.Emote(ally.master, "Wave");
            stage.Step(15);
            Assert.StartsWith("Wave", Clip(ally));
        }

        [Fact]
        public void TheSettingOffSendsOnlyAStop() {
            var stage = New();
            var ally = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            stage.Emote(stage.player, "Dance");
            stage.Step(2);
            // Turning the setting off mid-dance stops the ally, and a later emote is not sent to
            // it at all.
            AllAlliesEmotePlugin.alliesEmote.Value = false;
            stage.Step(2);
            Assert.Equal("none", Clip(ally));
            stage.Emote(stage.player, "Wave");
            stage.Step(15);
            Assert.Equal("none", Clip(ally));
        }

        [Fact]
        public void WithTheTurretTauntSendsWaitAndSpareAnAllyPlayingTheClip() {
            var stage = New();
            var ally = stage.Spawn("Drone1Body", stage.player);
            var dancer = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            // A blank PluginInfo under the taunt plug-in's GUID makes the plug-in count as loaded;
            // finally removes it so other tests don't see it.
            Chainloader.PluginInfos["com.kanggamming.EngineerTurretTaunt"] = new PluginInfo();
            try {
                // The dancer already plays Dance as variant A and stays on Dance_A after the
                // player's send.
                stage.Emote(dancer.master, "Dance", 0);
                stage.Emote(stage.player, "Dance", 1);
                stage.Step(9);
                // The ally gets nothing for 9 frames and plays the player's variant within 2 more
                // frames.
                Assert.Equal("none", Clip(ally));
                stage.Step(2);
                Assert.Equal("Dance (Dance_B)", Clip(ally));
                Assert.Equal("Dance (Dance_A)", Clip(dancer));
            } finally { Chainloader.PluginInfos.Remove("com.kanggamming.EngineerTurretTaunt"); }
        }
    }
}

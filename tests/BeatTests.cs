/*
 * Checks that an ally dancing with the player copies the speed and playback time of the player's
 * animator a2, and that only a large enough drift between the two gets corrected.
 */
using Xunit;
using static Tests.Run;

namespace Tests {
    public class BeatTests {
        [Fact]
        public void AnAllyThatStartsLaterLandsOnThePlayersBeat() {
            var stage = New();
            var player = stage.player.GetBody();
            stage.Step(1);
            stage.Emote(stage.player, "Dance");
            stage.Step(20);
            // The speed is changed after the player is already dancing, so the ally spawned next
            // has to pick 1.5 up from the running animator.
            Mapper(player).a2.speed = 1.5f;
            var ally = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            Assert.StartsWith("Dance", Clip(ally));
            Assert.Equal(1.5f, Mapper(ally).a2.speed);
            // one frame ahead: 0.02 s at speed 1.5 of a 2 s clip
            Assert.Equal(Time(player) + 0.015f, Time(ally), 4);
        }

        [Fact]
        public void OnlyADriftOver50MsIsSnappedAndALoopWrapsToTheNearestCycle() {
            var stage = New();
            var player = stage.player.GetBody();
            var ally = stage.Spawn("Drone1Body", stage.player);
            stage.Step(15);
            stage.Emote(stage.player, "Dance");
            stage.Step(5);
            var (owner, own) = (Mapper(player).a2, Mapper(ally).a2);
            int state = owner.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // Both animators play the same state at the given normalized times, then one frame
            // runs, so each check sees the ally after one frame of play and any snap.
            void Set(float ownerTime, float allyTime) { owner.Play(state, 0, ownerTime); own.Play(state, 0, allyTime); stage.Step(1); }

            Set(0.5f, 0.52f);     // 40 ms off: left alone
            // With a 2 s clip, 0.01 of normalized time is one 0.02 s frame, so 0.02 apart is 40
            // ms; the ally only moves on one frame, from 0.52 to 0.53.
            Assert.Equal(0.53f, Time(ally), 4);
            Set(0.5f, 0.53f);     // 60 ms off: snapped a frame ahead of the owner
            Assert.Equal(0.52f, Time(ally), 4);
            Set(0.01f, 0.99f);    // 40 ms off across the loop: left alone
            Assert.Equal(1f, Time(ally), 4);
        }
    }
}

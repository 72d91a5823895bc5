/*
 * Checks the skeletons AllyRigs gives to allies. A drone gets a copy of a donor prefab's
 * BoneMapper. A turret gets a generated rig whose RigAnchor bone follows the dancer, kept within
 * its reach. Allies with few shared bones or only mesh renderers also get generated rigs, while
 * those with no renderers, or whose donor prefab is missing, get none.
 */
using System;
using System.Linq;
using AllAlliesEmote;
using Example;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static Tests.Run;

namespace Tests {
    public class RigTests {
        /// <summary>
        /// These are world positions of the mapper's smr2 bones, taken at the moment of the call so
        /// that frames can be compared.
        /// </summary>
        private static Vector3[] Bones(CharacterBody body) => Mapper(body).smr2.bones.Select(b => b.position).ToArray();

        [Fact]
        public void AlliesGetACopiedOrGeneratedSkeletonThatMovesTheirModel() {
            var stage = New();
            CharacterBody drone = null, turret = null;
            string log = Log(() => {
                drone = stage.Spawn("DTGunnerDroneBody", stage.player);
                turret = stage.Spawn("Turret1Body", stage.player);
                stage.Step(15);
            });
            // The log names the donor model and the number of bones copied.
            Assert.Contains("DTGunnerDroneBody: emotes added (mdlDrone1Body's skeleton, 3 bones)", log);
            var donor = Host.Prefab("Drone1Body").GetComponentInChildren<BoneMapper>(true);
            Assert.Equal("Drone1BodyRig", Mapper(drone).name);
            Assert.Equal(donor.scale, Mapper(drone).scale);
            Assert.Equal(donor.transform.localPosition, Mapper(drone).transform.localPosition);
            Assert.NotNull(Mapper(turret).GetComponent<RigAnchor>().follow);
            // 40% of the 1.5 m model over the dancer's height of 1
            Assert.Equal(0.6f, Mapper(turret).transform.localScale.y, 4);
            var rest = Bones(turret);

            stage.Emote(stage.player, "Dance");
            float moved = 0f;
            for (int i = 0; i < 30; i++) {
                stage.Step(1);
                moved = Math.Max(moved, Vector3.Distance(rest[0], Bones(turret)[0]));
            }
            var modelBone = Mapper(drone).smr2.bones[0];
            // The drone's first smr2 bone sits at the world position of the smr1 bone with the
            // same name.
            Assert.Equal(Mapper(drone).smr1.bones.First(b => b.name == modelBone.name).position, modelBone.position);
            // moved holds the furthest the turret's first bone got from rest over the 30 frames.
            Assert.True(moved > 0.02f, $"the turret's bone moved {moved} m");
            stage.Emote(stage.player, "none");
            stage.Step(2);
            // Two frames after the stop, every bone is back at its rest position, within Vector3's
            // tolerance.
            Assert.Equal(rest, Bones(turret));
        }

        [Fact]
        public void TheGeneratedRigsBoneStaysWithinReach() {
            var stage = New();
            var turret = stage.Spawn("Turret1Body", stage.player);
            stage.Step(15);
            // reach is lowered after the rig is built; the bound of 0.0101 below leaves room for
            // float error over 0.01.
            Mapper(turret).GetComponent<RigAnchor>().reach = 0.01f;
            var rest = Bones(turret);
            stage.Emote(stage.player, "Dance");
            for (int i = 0; i < 30; i++) {
                stage.Step(1);
                Assert.True(Vector3.Distance(rest[0], Bones(turret)[0]) <= 0.0101f);
            }
        }

        [Fact]
        public void FewSharedBonesOrMeshRenderersGiveAGeneratedRigAndNoRenderersNone() {
            var stage = New();
            var healer = stage.Spawn("DTHealingDroneBody", stage.player);
            var equipment = stage.Spawn("EquipmentDroneBody", stage.player);
            var squid = stage.Spawn("SquidTurretBody", stage.player);
            stage.Step(15);
            Assert.NotNull(Mapper(healer).GetComponent<RigAnchor>().follow);
            Assert.Equal("Frame", Mapper(equipment).GetComponent<RigAnchor>().bone.name);
            Assert.Null(Mapper(squid));
            // A body with no renderers gets no skeleton when asked directly either.
            Assert.False(AllyRigs.Ensure(squid));
        }

        [Fact]
        public void AMissingDonorGivesNoSkeletonAndIsTriedOnce() {
            var stage = New();
            // Removing this key makes the donor lookup fail until the finally block puts it back.
            const string dancer = "RoR2/Base/Bandit2/Bandit2Body.prefab";
            var bandit = Addressables.assets[dancer];
            Addressables.assets.Remove(dancer);
            CharacterBody turret;
            try {
                turret = stage.Spawn("Turret1Body", stage.player);
                stage.Step(15);
                Assert.Null(Mapper(turret));
            } finally { Addressables.assets[dancer] = bandit; }
            // Even with the prefab restored, Ensure gives false and no mapper, so the failed
            // attempt is remembered.
            Assert.False(AllyRigs.Ensure(turret));
            Assert.Null(Mapper(turret));
        }

        [Fact]
        public void ABrokenSkeletonIsReplacedOnceAndASelfLinkedOneIsRelinked() {
            var stage = New();
            var commander = stage.Spawn("DroneCommanderBody", stage.player);
            stage.Step(2);
            var generated = Mapper(commander);
            Assert.Equal("Bandit2BodyRig", generated.name);
            // Running the body-start hook again keeps the same mapper instead of building another.
            Allies.OnBodyStart(commander);
            Assert.Same(generated, Mapper(commander));

            var prefab = Host.Prefab("MegaDroneBody").GetComponentInChildren<BoneMapper>(true);
            // In the prefab, smr2 lies outside the mapper's hierarchy. On the spawned copy it is
            // moved under the model but stays outside the mapper.
            Assert.False(prefab.smr2.transform.IsChildOf(prefab.transform));
            var mega = stage.Spawn("MegaDroneBody", stage.player);
            Assert.True(Mapper(mega).smr2.transform.IsChildOf(mega.modelLocator.modelTransform));
            Assert.False(Mapper(mega).smr2.transform.IsChildOf(Mapper(mega).transform));
        }
    }
}

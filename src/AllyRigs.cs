using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using HarmonyLib;

namespace AllAlliesEmote
{
    // Gives an ally an emote skeleton when its model has none:
    //   - an ally whose model is the mesh of another body copies THAT body's rig;
    //   - anything else borrows a humanoid rig whose animation moves a proxy of one of the
    //     model's own bones, while the rig's renderers are removed.
    internal static class AllyRigs
    {
        /// <summary>
        /// Humanoid body whose rig and avatar are borrowed for allies with no same-model donor; its
        /// avatar must name the hips and left foot.
        /// </summary>
        private const string Dancer = "RoR2/Base/Bandit2/Bandit2Body.prefab";

        // Allies that share their model with a body that already has an emote skeleton.
        private static readonly Dictionary<string, string> sameModelAs = new Dictionary<string, string>
        {
            { "DTGunnerDroneBody", "RoR2/Base/Drones/Drone1Body.prefab" },                 // Combat Drone
            { "DTHealingDroneBody", "RoR2/Base/Drones/Drone2Body.prefab" },                // Healing Drone
            { "FriendUnitBody", "RoR2/DLC3/DefectiveUnit/DefectiveUnitBody.prefab" },
            { "DevotedLemurianBody", "RoR2/Base/Lemurian/LemurianBody.prefab" },
            { "DevotedLemurianBruiserBody", "RoR2/Base/LemurianBruiser/LemurianBruiserBody.prefab" }
        };

        // Allies whose existing emote skeleton doesn't work; it is replaced by a generated one.
        private static readonly HashSet<string> brokenRigs = new HashSet<string> { "DroneCommanderBody" };

        private static readonly MethodInfo applyAnimationStuff =
            AccessTools.Method("AnimationReplacements:ApplyAnimationStuff",
                new[] { typeof(GameObject), typeof(GameObject), typeof(int), typeof(bool), typeof(bool), typeof(bool) });
        private static readonly List<BoneMapper> allMappers =
            (List<BoneMapper>)AccessTools.Field(typeof(BoneMapper), "allMappers").GetValue(null);
        /// <summary>
        /// Bodies already attempted, so a failing body is not rebuilt every call; destroyed bodies
        /// are pruned on each new attempt.
        /// </summary>
        private static readonly HashSet<CharacterBody> tried = new HashSet<CharacterBody>();

        /// <summary>
        /// True when the model ends up with an emote skeleton. A body is attempted once until
        /// ReplaceBroken clears it, so later calls after a failure return false.
        /// </summary>
        public static bool Ensure(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model)
            {
                return false;
            }
            // An existing mapper anywhere under the model, inactive ones included, counts as done
            // and is never replaced here.
            if (model.GetComponentInChildren<BoneMapper>(true))
            {
                return true;
            }
            if (!tried.Add(body))
            {
                return false;
            }
            // Destroyed bodies compare equal to null in Unity; dropping them keeps the set from
            // growing across stages.
            tried.RemoveWhere(b => !b);

            try
            {
                string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
                // A failed copy falls through to the generic rig instead of giving up.
                if (sameModelAs.TryGetValue(bodyName ?? "", out string sourceKey) && Copy(body, model, sourceKey))
                {
                    return true;
                }

                return Generic(body, model);
            }
            catch (System.Exception e)
            {
                // Any exception leaves the body marked as tried, so it is not retried.
                AllAlliesEmotePlugin.Log.LogWarning($"{body.name}: couldn't add an emote skeleton: {e}");
                return false;
            }
        }

        private static bool Copy(CharacterBody body, Transform model, string sourceKey)
        {
            BoneMapper donor = DonorMapper(sourceKey);
            if (!donor || !donor.smr1)
            {
                return false;
            }

            HashSet<string> rigNames = new HashSet<string>(
                donor.smr1.bones.Where(b => b).Select(b => b.name));
            // Picks the model renderer sharing the most bone names with the donor rig; ties keep
            // the first found.
            var best = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Select(r => (r,
                    shared: r.bones.Count(b => b && rigNames.Contains(b.name)),
                    total: r.bones.Count(b => b)))
                .OrderByDescending(x => x.shared)
                .FirstOrDefault();
            // the model's renderer must share enough bones with the donor's rig
            if (best.r == null || best.shared == 0
                || best.shared < 0.6f * Mathf.Min(rigNames.Count, best.total))
            {
                return false;
            }

            Transform rig = CopyRig(donor);
            BoneMapper mapper = Attach(body, model, rig.gameObject);
            if (!mapper)
            {
                return false;
            }
            // Same mesh as the donor, so the donor's scale and offset fit without measuring.
            mapper.scale = donor.scale;
            mapper.transform.localPosition = donor.transform.localPosition;

            // The donor mapper sits under its model, so its parent name identifies the source.
            AllAlliesEmotePlugin.Log.LogInfo($"{body.name}: emotes added ({donor.transform.parent.name}'s skeleton, {best.shared} bones)");
            return true;
        }

        private static bool Generic(CharacterBody body, Transform model)
        {
            BoneMapper donor = DonorMapper(Dancer);
            // The avatar is needed to look up humanoid bone names; without it no hips or foot can
            // be found.
            if (!donor || !donor.a2 || !donor.a2.avatar)
            {
                return false;
            }

            // the model's own bone the dance moves; none means nothing is added
            Transform topBone = TopBone(model);
            if (!topBone)
            {
                return false;
            }

            Transform rig = CopyRig(donor);
            Transform[] all = rig.GetComponentsInChildren<Transform>(true);
            Transform Find(HumanBodyBones b)
            {
                string name = HumanBone(donor, b);
                return all.FirstOrDefault(t => t.name == name);
            }
            Transform hips = Find(HumanBodyBones.Hips);
            Transform foot = Find(HumanBodyBones.LeftFoot);
            if (!hips || !foot)
            {
                // The holder is still alive here, since only Attach destroys it.
                Object.Destroy(rig.parent.gameObject);
                return false;
            }
            // the dance's own meshes are never shown
            foreach (var old in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Immediate removal so Attach and RelinkToModel never see these renderers as
                // candidates.
                Object.DestroyImmediate(old);
            }

            // a proxy copy of the model's bone, carried by the rig, stands in for the model's own bone
            Transform proxyModel = new GameObject("AllyEmoteProxy").transform;
            // The proxy lives outside the rig under the model, so it survives the holder being
            // destroyed and is matched to the dancer's animation by bone name only.
            proxyModel.SetParent(model, false);
            Transform proxyBone = new GameObject(topBone.name).transform;
            proxyBone.SetParent(proxyModel, false);
            // This renderer draws nothing; it only lists the proxy bone so the rig has a bone
            // channel for it.
            SkinnedMeshRenderer channels = new GameObject("AllyEmoteBones").AddComponent<SkinnedMeshRenderer>();
            channels.transform.SetParent(rig, false);
            channels.bones = new[] { proxyBone };

            BoneMapper mapper = Attach(body, model, rig.gameObject);
            if (!mapper)
            {
                // Attach has already destroyed the holder and rig, so only the proxy is left to
                // clean up.
                Object.Destroy(proxyModel.gameObject);
                return false;
            }

            // scale the rig to the model: the animator's height when it's sane, hips to foot otherwise
            float restHeight = mapper.a2.humanScale * Mathf.Abs(mapper.transform.lossyScale.y);
            if (restHeight <= 0.01f)
            {
                restHeight = Vector3.Distance(hips.position, foot.position);
            }
            float modelHeight = Size(model, mapper.transform);
            if (restHeight > 0.01f && modelHeight > 0f)
            {
                // The target height is 40% of the model's largest extent, held between 0.3 m and 2
                // m so tiny or huge models still dance visibly.
                mapper.transform.localScale *= Mathf.Clamp(modelHeight * 0.4f, 0.3f, 2f) / restHeight;
            }

            // Start the proxy on the real bone so the first frames don't jump.
            proxyBone.SetPositionAndRotation(topBone.position, topBone.rotation);
            mapper.revertTransform = true;

            RigAnchor anchor = rig.gameObject.AddComponent<RigAnchor>();
            anchor.mapper = mapper;
            anchor.follow = hips;
            // At least 1.5 m, so small models still get room to move.
            anchor.reach = Mathf.Max(modelHeight, 1.5f);
            anchor.proxy = proxyBone;
            anchor.bone = topBone;

            AllAlliesEmotePlugin.Log.LogInfo($"{body.name}: emotes added (its {topBone.name} follows the dance, size {modelHeight:0.0} m)");
            return true;
        }

        // Drops a listed body's existing emote skeleton, unless it is already a generated one,
        // and builds a new one.
        public static void ReplaceBroken(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model || !brokenRigs.Contains(BodyCatalog.GetBodyName(body.bodyIndex) ?? ""))
            {
                return;
            }
            BoneMapper existing = model.GetComponentInChildren<BoneMapper>(true);
            // A RigAnchor with a follow bone marks a rig built by Generic, which must not be
            // rebuilt again.
            if (!existing || (existing.GetComponent<RigAnchor>() && existing.GetComponent<RigAnchor>().follow))
            {
                return;
            }
            // Immediate destroy so Ensure's search no longer finds the old mapper in the same
            // frame.
            Object.DestroyImmediate(existing.gameObject);
            // Clears the tried mark; otherwise Ensure would return false without building.
            tried.Remove(body);
            Ensure(body);
        }

        // the bone the dance moves: the model's shallowest skinned bone
        private static Transform TopBone(Transform model)
        {
            var bones = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .SelectMany(r => r.bones).Where(b => b && b != model).Distinct().ToList();
            if (bones.Count > 0)
            {
                // Shallowest bone in the hierarchy; ties keep the first listed.
                return bones.OrderBy(Depth).First();
            }
            // bone-less models: use the child holding the most mesh renderers
            Transform best = null;
            int most = 0;
            foreach (Transform child in model)
            {
                int count = child.GetComponentsInChildren<MeshRenderer>(true).Length;
                // Strictly greater, so a child holding no mesh renderers is never chosen.
                if (count > most) { most = count; best = child; }
            }
            if (!best)
            {
                return null;
            }
            // Gives the bone-less model a skinned renderer listing the chosen child, so the rig
            // can be matched to it by name.
            SkinnedMeshRenderer channels = new GameObject("AllyEmoteBones").AddComponent<SkinnedMeshRenderer>();
            channels.transform.SetParent(model, false);
            channels.bones = new[] { best };
            return best;
        }

        private static int Depth(Transform t)
        {
            int depth = 0;
            for (Transform p = t.parent; p; p = p.parent) depth++;
            return depth;
        }

        // The name of the rig's bone for a humanoid bone, from the mapper's avatar.
        private static string HumanBone(BoneMapper mapper, HumanBodyBones bone)
            => mapper.a2.avatar.humanDescription.human.FirstOrDefault(h => h.humanName == HumanTrait.BoneName[(int)bone]).boneName;

        // The largest extent of the model's renderers, leaving out the rig's and particles.
        private static float Size(Transform model, Transform rig)
        {
            Bounds? all = null;
            // Active renderers only, unlike the other searches here.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
            {
                if (r.transform.IsChildOf(rig) || r is ParticleSystemRenderer)
                {
                    continue;
                }
                // zero-size bounds render nothing
                if (r.bounds.size == Vector3.zero)
                {
                    continue;
                }
                if (all.HasValue)
                {
                    Bounds merged = all.Value;
                    merged.Encapsulate(r.bounds);
                    all = merged;
                }
                else
                {
                    all = r.bounds;
                }
            }
            // Zero when nothing was measured, which Generic treats as "don't rescale".
            return all.HasValue ? Mathf.Max(all.Value.size.x, all.Value.size.y, all.Value.size.z) : 0f;
        }

        private static BoneMapper DonorMapper(string key)
        {
            // Blocks until the prefab is loaded; a bad key yields null and the caller returns
            // false.
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!prefab)
            {
                return null;
            }
            return prefab.GetComponentInChildren<BoneMapper>(true);
        }

        // Copies the donor's rig, without its mapper, under an inactive holder.
        private static Transform CopyRig(BoneMapper donor)
        {
            GameObject holder = new GameObject("AllAlliesEmote holder");
            // The holder is inactive before instantiating, so the copy never runs Awake or Start
            // until it is moved out.
            holder.SetActive(false);
            GameObject copy = Object.Instantiate(donor.gameObject, holder.transform);
            copy.name = donor.gameObject.name;
            // Immediate, so the mapper is gone before ApplyAnimationStuff builds a new one on the
            // copy.
            Object.DestroyImmediate(copy.GetComponent<BoneMapper>());
            return copy.transform;
        }

        // Builds the mapper through AnimationReplacements' own method, removes it from the
        // global mapper list and links it to the model's renderer.
        private static BoneMapper Attach(CharacterBody body, Transform model, GameObject rig)
        {
            Transform holder = rig.transform.parent;
            BoneMapper mapper;
            try
            {
                mapper = (BoneMapper)applyAnimationStuff.Invoke(null,
                    new object[] { body.gameObject, rig, 0, true, false, true });
            }
            finally
            {
                // Destroyed even when the call throws; only our own holder is touched.
                if (holder && holder.name == "AllAlliesEmote holder")
                {
                    Object.Destroy(holder.gameObject);
                }
            }
            if (!mapper)
            {
                return null;
            }
            // Kept out of the global list so only this body's own emote handling drives it.
            allMappers.Remove(mapper);

            RelinkToModel(mapper, model);
            return mapper;
        }

        // A mapper whose smr2 lies inside its own rig is pointed at the model's renderer that
        // shares the most bones with the rig.
        public static bool RelinkToModel(BoneMapper mapper, Transform model)
        {
            if (!mapper || !mapper.smr1 || !mapper.smr2
                || !mapper.smr2.transform.IsChildOf(mapper.transform))
            {
                return false;
            }
            HashSet<string> rigNames = new HashSet<string>(
                mapper.smr1.bones.Where(b => b).Select(b => b.name));

            SkinnedMeshRenderer skeleton = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => !r.transform.IsChildOf(mapper.transform))
                .OrderByDescending(r => r.bones.Count(b => b && rigNames.Contains(b.name)))
                .FirstOrDefault();
            // At least one shared bone name is required; otherwise smr2 is left unchanged.
            if (!skeleton || !skeleton.bones.Any(b => b && rigNames.Contains(b.name)))
            {
                return false;
            }
            mapper.smr2 = skeleton;
            return true;
        }

        // Every body prefab's emote skeleton, repointed at its own model.
        public static void RelinkAll()
        {
            // Prefabs are fixed in place once, so every spawned copy starts correctly linked.
            foreach (GameObject prefab in BodyCatalog.allBodyPrefabs)
            {
                Transform model = prefab && prefab.GetComponent<ModelLocator>()
                    ? prefab.GetComponent<ModelLocator>().modelTransform : null;
                BoneMapper mapper = model ? model.GetComponentInChildren<BoneMapper>(true) : null;
                if (RelinkToModel(mapper, model))
                {
                    AllAlliesEmotePlugin.Log.LogInfo($"{prefab.name}: emote skeleton was linked to itself, now linked to {mapper.smr2.name}");
                }
            }
        }
    }
}

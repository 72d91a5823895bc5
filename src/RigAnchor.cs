/*
 * Keeps a generated emote rig's proxy bone tied to the dance and restores the model's pinned bones
 * afterwards. LateUpdate first looks up the emote constraints under the mapper's parent, retrying
 * every frame until some exist. While none are active, it keeps recording each pinned bone's local
 * pose as its rest pose. While any is active, it spends a few frames per clip anchoring the proxy
 * at the bone's rest pose, then moves the proxy with the followed bone. The creator sets mapper,
 * follow, proxy, bone and reach.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AllAlliesEmote
{
    // Moves the proxy bone with the dance while the emote constraints are active, and puts the
    // pinned bones back into their rest pose when the constraints release.
    [DefaultExecutionOrder(-10)]
    internal class RigAnchor : MonoBehaviour
    {
        public BoneMapper mapper;

        /// <summary>
        /// These read EmoteConstraint's private originalPosition and originalRotation fields, which
        /// FindPins uses as rest poses.
        /// </summary>
        private static readonly AccessTools.FieldRef<EmoteConstraint, Vector3> savedPosition =
            AccessTools.FieldRefAccess<EmoteConstraint, Vector3>("originalPosition");
        private static readonly AccessTools.FieldRef<EmoteConstraint, Quaternion> savedRotation =
            AccessTools.FieldRefAccess<EmoteConstraint, Quaternion>("originalRotation");
        // the rest pose per pinned bone
        private struct Pose { public Transform bone; public Vector3 position; public Quaternion rotation; }

        /// <summary>
        /// Holds one entry per distinct pinned bone, in local space. It stays null until FindPins
        /// succeeds, so Record never runs before then.
        /// </summary>
        private List<Pose> rest;

        private void Record()
        {
            for (int i = 0; i < rest.Count; i++)
            {
                // Pose is a struct, so each entry is copied, updated and written back into the
                // list.
                Pose p = rest[i];
                if (p.bone)
                {
                    p.position = p.bone.localPosition;
                    p.rotation = p.bone.localRotation;
                    rest[i] = p;
                }
            }
        }

        // how far the proxy may be pulled from the animated position toward the followed bone
        public float reach = 2f;
        public Transform follow;
        public Transform proxy;
        public Transform bone;
        private List<EmoteConstraint> pins;
        private bool wasPinned;
        private string anchoredFor;
        /// <summary>
        /// Counts the anchoring frames taken for the current clip, up to SettleFrames.
        /// </summary>
        private int settling;
        private const int SettleFrames = 3;
        private Vector3 offsetPosition;
        private Vector3 anchorPosition;    // in the bone's parent's space
        private Quaternion offsetRotation;

        private void Start()
        {
            if (!mapper || !mapper.a2)
            {
                return;
            }
            // Keeps the dance animating even when nothing of the rig is rendered.
            mapper.a2.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            if (follow)
            {
                // With root motion off, the animator no longer moves the rig itself, so only the
                // followed bone drives the proxy.
                mapper.a2.applyRootMotion = false;
            }
        }

        private void LateUpdate()
        {
            if (!mapper)
            {
                return;
            }
            if (pins == null && !FindPins())
            {
                return;
            }
            if (!pins.Any(c => c && c.constraintActive))
            {
                if (wasPinned)
                {
                    // released: put the rest pose back
                    foreach (Pose p in rest)
                    {
                        if (p.bone)
                        {
                            p.bone.SetLocalPositionAndRotation(p.position, p.rotation);
                        }
                    }
                }
                wasPinned = false;
                anchoredFor = null;
                // Recording again right after the restore keeps the rest pose in step with the
                // latest unpinned pose.
                Record();
                return;
            }
            wasPinned = true;
            if (!follow || !proxy || !bone)
            {
                return;
            }

            string clip = mapper.currentClipName;
            // A new clip restarts settling, so the anchor and offsets are taken again for each
            // clip.
            if (anchoredFor != clip) { anchoredFor = clip; settling = 0; }

            // When the bone has no rest entry, the default Pose has a null bone, and the bone's
            // current world pose is used instead.
            Pose anchor = rest.FirstOrDefault(p => p.bone == bone);
            Transform parent = bone.parent;
            Vector3 position = anchor.bone ? (parent ? parent.TransformPoint(anchor.position) : anchor.position) : bone.position;
            Quaternion rot = anchor.bone ? (parent ? parent.rotation * anchor.rotation : anchor.rotation) : bone.rotation;
            // The offsets are recomputed on each settling frame, so the values from the last one
            // are kept.
            if (settling < SettleFrames)
            {
                settling++;
                proxy.SetPositionAndRotation(position, rot);
                offsetRotation = Quaternion.Inverse(follow.rotation) * rot;
                offsetPosition = Quaternion.Inverse(follow.rotation) * (position - follow.position);
                anchorPosition = parent ? parent.InverseTransformPoint(position) : position;
                return;
            }

            // follow the dance, but no farther than reach from the anchored position
            Vector3 now = follow.position + follow.rotation * offsetPosition;
            Vector3 animated = bone.parent ? bone.parent.TransformPoint(anchorPosition) : anchorPosition;
            // For example, with reach 2 and the follow-driven point 3 m from the animated point,
            // the proxy stops 2 m from it; the rotation is not clamped.
            proxy.SetPositionAndRotation(animated + Vector3.ClampMagnitude(now - animated, reach), follow.rotation * offsetRotation);
        }

        private bool FindPins()
        {
            Transform emoter = mapper.transform.parent;
            if (!emoter)
            {
                return false;
            }
            List<EmoteConstraint> found = emoter.GetComponentsInChildren<EmoteConstraint>(true)
                .Where(c => c.originalBone && !c.originalBone.IsChildOf(mapper.transform) && c.emoteBone).ToList();
            if (found.Count == 0)
            {
                return false;
            }

            pins = found;
            // Distinct gives a bone held by several constraints a single rest entry.
            rest = found.Select(c => c.originalBone).Distinct().Select(b => new Pose { bone = b }).ToList();
            Record();
            // prefer the constraint's own recorded rest pose where it is active
            for (int i = 0; i < rest.Count; i++)
            {
                // An already active constraint has moved its bone, so the pose it saved beforehand
                // is used as the rest pose.
                EmoteConstraint c = found.FirstOrDefault(x => x.originalBone == rest[i].bone && x.constraintActive);
                if (c)
                {
                    rest[i] = new Pose { bone = rest[i].bone, position = savedPosition(c), rotation = savedRotation(c) };
                }
            }
            return true;
        }
    }
}

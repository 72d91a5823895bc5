// Plain stand-in for the Unity engine's animation: an Animator plays one state at a time, named by
// what plays ("none" when idle), and while an emote plays it sways its avatar's hips a little.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public class AnimationClip : Object {
        /// <summary>
        /// Settable and one second by default here, while Unity's length is read-only and comes
        /// from the clip's keys.
        /// </summary>
        public float length = 1f;
        public bool isLooping = true;
    }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorOverrideController : RuntimeAnimatorController {
        private readonly List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        public AnimationClip this[AnimationClip original] {
            set { overrides.RemoveAll(kv => kv.Key == original); overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, value)); }
        }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list) { list.Clear(); list.AddRange(overrides); }
    }

    public class Avatar : Object { public HumanDescription humanDescription; }
    public struct HumanDescription { public HumanBone[] human; }
    public struct HumanBone { public string humanName, boneName; }
    public enum HumanBodyBones { Hips = 0, LeftFoot = 5 }
    public static class HumanTrait {
        /// <summary>
        /// Only the first six of Unity's human bone names, in the same order.
        /// </summary>
        public static string[] BoneName { get; } = { "Hips", "LeftUpperLeg", "RightUpperLeg", "LeftLowerLeg", "RightLowerLeg", "LeftFoot" };
    }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }

    public struct AnimatorStateInfo {
        internal string state;
        public int fullPathHash;
        public float normalizedTime, length;
        public bool loop;
        public bool IsName(string name) => name == state;
    }

    public class Animator : Component {
        // The name of every state played so far, by hash.
        private static readonly Dictionary<int, string> states = new Dictionary<int, string> { { "none".GetHashCode(), "none" } };
        public float speed = 1f, humanScale = 1f;
        public Avatar avatar;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        public bool applyRootMotion = true;
        public RuntimeAnimatorController runtimeAnimatorController;
        private AnimatorStateInfo current = new AnimatorStateInfo { state = "none", fullPathHash = "none".GetHashCode() };
        private AnimationClip playing;
        private Vector3 hipsRest;

        /// <summary>
        /// The layer is ignored: the stub animator has one state for everything.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => current;

        // The emote API's way in: the named state with the clip that plays in it.
        internal void Play(string state, AnimationClip clip) {
            states[state.GetHashCode()] = state;
            Play(state.GetHashCode(), 0f, clip);
        }

        // The state playing now keeps its clip; another state is only known by name.
        public void Play(int stateHash, int layer, float normalizedTime) =>
            Play(stateHash, normalizedTime, stateHash == current.fullPathHash ? playing : null);

        private void Play(int hash, float normalizedTime, AnimationClip clip) {
            string state = states.TryGetValue(hash, out var name) ? name : "none";
            var hips = Hips();
            if (hips && current.state == "none" && state != "none") hipsRest = hips.localPosition;
            if (hips && current.state != "none" && state == "none") hips.localPosition = hipsRest;
            playing = clip;
            current = new AnimatorStateInfo { state = state, fullPathHash = hash, normalizedTime = normalizedTime, length = clip ? clip.length : 0f, loop = clip && clip.isLooping };
        }

        internal void Advance() {
            if (current.state == "none" || current.length <= 0f) return;
            // Only the hips move, swaying 0.1 along local x; Unity poses every animated bone from
            // the clip.
            current.normalizedTime += Time.deltaTime * speed / current.length;
            var hips = Hips();
            if (hips) hips.localPosition = hipsRest + new Vector3(0.1f * Mathf.Sin(2f * Mathf.PI * current.normalizedTime), 0f, 0f);
        }

        private Transform Hips() {
            string name = avatar ? avatar.humanDescription.human.FirstOrDefault(h => h.humanName == "Hips").boneName : null;
            return name == null ? null : GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }
    }
}

// Small working replacement for the emote API mod (com.weliveinasociety.CustomEmotesAPI): emotes by
// name, skeletons (BoneMapper) that play them and pin the model's bones to the rig's, the server
// message that starts an emote on a body, and the call that builds a skeleton.
using System.Collections.Generic;
using System.Linq;
using EmotesAPI;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// An emote: its variants (with an optional second clip each) and the sound that it starts.
public class EmoteClip {
    public AnimationClip[] clip, secondaryClip;
    public string sound;
}

public class BoneMapper : MonoBehaviour {
    private static List<BoneMapper> allMappers = new List<BoneMapper>();
    private static readonly System.Random receiverChoice = new System.Random(1);
    // The clip of the emote state that a variant overrides.
    private static readonly AnimationClip emoteState = new AnimationClip { name = "emote" };

    public EmoteClip currentClip;
    public string currentClipName = "none";
    public CharacterBody mapperBody;
    public Animator a2;
    public SkinnedMeshRenderer smr1, smr2;
    public float scale = 1f;
    public bool revertTransform;

    private void Awake() => allMappers.Add(this);

    // Plays an emote, or stops with "none": variant >= 0 picks that variant, else this side picks.
    internal void Play(string name, int variant) {
        var emote = CustomEmotesAPI.emotes.GetValueOrDefault(name);
        AnimationClip clip = null;
        if (emote == null) name = "none";
        else {
            if (variant < 0 || variant >= emote.clip.Length) variant = receiverChoice.Next(emote.clip.Length);
            clip = emote.clip[variant];
            var controller = new AnimatorOverrideController();
            controller[emoteState] = clip;
            a2.runtimeAnimatorController = controller;
            currentClip = emote;
        }
        currentClipName = name;
        a2.Play(name, clip);
        // Each of the model's bones that the rig has by name follows the rig's while an emote plays.
        foreach (var bone in smr2 ? smr2.bones.Where(b => b) : new Transform[0]) {
            var rigBone = smr1.bones.FirstOrDefault(b => b && b.name == bone.name);
            if (!rigBone) continue;
            var pin = bone.GetComponent<EmoteConstraint>();
            if (!pin) pin = bone.gameObject.AddComponent<EmoteConstraint>();
            if (!pin.constraintActive) { pin.originalPosition = bone.localPosition; pin.originalRotation = bone.localRotation; }
            pin.originalBone = bone; pin.emoteBone = rigBone; pin.constraintActive = clip;
        }
        if (emote?.sound != null) AkSoundEngine.PostEvent(emote.sound, gameObject);
        CustomEmotesAPI.Changed(name, this);
    }
}

public class EmoteConstraint : MonoBehaviour {
    public Transform originalBone, emoteBone;
    public bool constraintActive;
    // The bone's local pose when the pin took hold.
    internal Vector3 originalPosition;
    internal Quaternion originalRotation;

    private void LateUpdate() {
        if (constraintActive && originalBone && emoteBone) originalBone.SetPositionAndRotation(emoteBone.position, emoteBone.rotation);
    }
}

public static class AnimationReplacements {
    // Moves the rig under the body's model and makes it a skeleton that drives the model's first
    // skinned renderer.
    public static BoneMapper ApplyAnimationStuff(GameObject body, GameObject rig, int pos, bool hideMeshes, bool jank, bool revertBonePositions) {
        Transform model = body.GetComponent<ModelLocator>().modelTransform;
        rig.transform.SetParent(model, false);
        var mapper = rig.AddComponent<BoneMapper>();
        mapper.smr1 = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true)[pos];
        mapper.smr2 = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        mapper.a2 = rig.GetComponent<Animator>();
        mapper.mapperBody = body.GetComponent<CharacterBody>();
        mapper.revertTransform = revertBonePositions;
        return mapper;
    }
}

public class SyncAnimationToServer : INetMessage {
    private readonly NetworkInstanceId netId;
    private readonly string clip;
    private readonly int variant;

    public SyncAnimationToServer(NetworkInstanceId netId, string clip, int variant) { this.netId = netId; this.clip = clip; this.variant = variant; }

    public void OnReceived() {
        var body = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.netId.Value == netId.Value);
        var mapper = body && body.modelLocator ? body.modelLocator.modelTransform.GetComponentInChildren<BoneMapper>(true) : null;
        if (mapper) mapper.Play(clip, variant);
    }
}

namespace EmotesAPI {
    public static class CustomEmotesAPI {
        public static readonly Dictionary<string, EmoteClip> emotes = new Dictionary<string, EmoteClip>();
        public delegate void AnimationChanged(string newAnimation, BoneMapper mapper);
        public static event AnimationChanged animChanged;
        internal static void Changed(string newAnimation, BoneMapper mapper) => animChanged?.Invoke(newAnimation, mapper);
    }
}

// Stand-in for Unity's asset bundles, animation (Animator, Playables) and audio (UnityEngine,
// UnityEngine.Animations, UnityEngine.Playables). A bundle file is a small text naming its assets and
// the parts of each blank model; clips and sounds hold no data, only what plays is tracked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }
    public enum AnimatorControllerParameterType { Float }
    public enum AudioRolloffMode { Logarithmic }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] clips = Array.Empty<AnimationClip>();
        internal AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
        public AnimationClip[] animationClips => clips;
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : Array.Empty<AnimatorControllerParameter>();
        // The clip that a playing graph drives on this animator (host-readable).
        public AnimationClip PlayingClip { get; internal set; }
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public void Play() { isPlaying = clip && enabled; }
        public void Stop() { isPlaying = false; }
        void Awake() { if (playOnAwake && clip) Play(); }
    }

    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        // Placeholder format, one line each: "asset PATH", then its parts: "renderer NAME",
        // "animator CLIP:SECONDS ...", "parameter NAME:TYPE", "audio NAME".
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject.BuildingPrefabs = true;
            try
            {
                GameObject asset = null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string[] words = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 2 || words[0].StartsWith("#")) continue;
                    if (words[0] == "asset")
                    {
                        asset = new GameObject(Path.GetFileNameWithoutExtension(words[1]));
                        bundle.assets[words[1].ToLowerInvariant()] = asset;
                        continue;
                    }
                    if (asset == null) return null;
                    var part = new GameObject(words[1].Split(':')[0]);
                    part.transform.SetParent(asset.transform, false);
                    switch (words[0])
                    {
                        case "renderer":
                            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name };
                            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = part.name };
                            break;
                        case "animator":
                            var controller = new RuntimeAnimatorController { name = asset.name };
                            controller.clips = words.Skip(1).Select(w => new AnimationClip { name = w.Split(':')[0], length = Seconds(w) }).ToArray();
                            part.name = asset.name + "Animator";
                            part.AddComponent<Animator>().runtimeAnimatorController = controller;
                            break;
                        case "parameter":
                            RuntimeAnimatorController owner = asset.GetComponentInChildren<Animator>(true).runtimeAnimatorController;
                            string[] p = words[1].Split(':');
                            owner.parameters = owner.parameters.Append(new AnimatorControllerParameter { name = p[0], type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), p[1]) }).ToArray();
                            UnityEngine.Object.Destroy(part);
                            break;
                        case "audio":
                            AudioSource source = part.AddComponent<AudioSource>();
                            source.clip = new AudioClip { name = part.name };
                            source.loop = true;
                            break;
                    }
                }
            }
            finally { GameObject.BuildingPrefabs = false; }
            return bundle;
        }

        static float Seconds(string word) => word.Contains(':') ? float.Parse(word.Split(':')[1], CultureInfo.InvariantCulture) : 1f;

        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name.ToLowerInvariant(), out GameObject g) ? g as T : null;
        public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (GameObject g in assets.Values) Destroy(g);
            assets.Clear();
            destroyed = true;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime }

    public struct PlayableGraph
    {
        internal sealed class Data { public bool valid = true, playing; public Animations.AnimationPlayableOutput output; }
        internal Data data;
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data() };
        public bool IsValid() => data != null && data.valid;
        /// <summary>
        /// The mode is ignored in this stub; in Unity it chooses whether the graph advances on game
        /// time or on the audio DSP clock.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }
        /// <summary>
        /// Play here only marks the output's animator as showing the clip; no time passes and the
        /// clip is never evaluated, unlike a Unity graph, which advances it each frame.
        /// </summary>
        public void Play()
        {
            data.playing = true;
            Animations.AnimationPlayableOutput o = data.output;
            if (o.animator) o.animator.PlayingClip = o.source.clip;
        }
        public void Destroy()
        {
            if (data.playing && data.output.animator && data.output.animator.PlayingClip == data.output.source.clip) data.output.animator.PlayingClip = null;
            data.valid = false;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal AnimationClip clip;
        /// <summary>
        /// The graph argument is ignored; in Unity the playable is created inside that graph and is
        /// destroyed with it.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { clip = clip };
        /// <summary>
        /// Both IK switches do nothing here; in Unity they turn foot IK and the IK pass on or off
        /// for the clip playable.
        /// </summary>
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
    }

    public struct AnimationPlayableOutput
    {
        internal Animator animator;
        internal AnimationClipPlayable source;
        PlayableGraph graph;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { animator = target, graph = graph };
            graph.data.output = output;
            return output;
        }
        public void SetSourcePlayable(AnimationClipPlayable playable)
        {
            source = playable;
            graph.data.output = this;
        }
    }
}

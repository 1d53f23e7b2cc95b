// Stand-in for the Unity engine's legacy Animation: plays, cross-fades and blends by state name and
// tells what plays; clips are serialized by name.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, ClampForever = 8 }

    public enum AnimationBlendMode { Blend, Additive }

    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public class AnimationClip : Object
    {
    }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float speed = 1;
        public int layer;
        public WrapMode wrapMode;
        public AnimationBlendMode blendMode;
        public bool enabled;
        public float weight;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        [SerializeField]
        private string[] clips = new string[0];
        private List<AnimationState> states;
        public AnimationClip clip;

        private List<AnimationState> States
        {
            get
            {
                if (states == null)
                {
                    states = new List<AnimationState>();
                    foreach (var name in clips)
                        states.Add(new AnimationState { name = name, clip = new AnimationClip { name = name } });
                }
                return states;
            }
        }

        public AnimationState this[string name]
        {
            get
            {
                foreach (var state in States)
                    if (state.name == name) return state;
                return null;
            }
        }

        public int GetClipCount()
        {
            return States.Count;
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            States.Add(new AnimationState { name = newName, clip = clip });
        }

        public void RemoveClip(string clipName)
        {
            var state = this[clipName];
            if (state != null) States.Remove(state);
        }

        public IEnumerator GetEnumerator()
        {
            return States.GetEnumerator();
        }

        public bool Play(string animation)
        {
            return Play(animation, PlayMode.StopSameLayer);
        }

        public bool Play(string animation, PlayMode mode)
        {
            var target = this[animation];
            if (target == null) return false;
            foreach (var state in States)
                if (mode == PlayMode.StopAll || state.layer == target.layer) state.enabled = false;
            target.enabled = true;
            target.weight = 1;
            return true;
        }

        // Fades take no time here: the new state plays at once and the others of its layer stop.
        public void CrossFade(string animation, float fadeLength)
        {
            Play(animation);
        }

        /// <summary>
        /// fadeLength is ignored here and the weight is set at once, whereas Unity moves the weight
        /// toward targetWeight over fadeLength seconds.
        /// </summary>
        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            var target = this[animation];
            if (target == null) return;
            target.enabled = true;
            target.weight = targetWeight;
        }

        /// <summary>
        /// No time passes in this stub, so a state played with WrapMode.Once never ends by itself;
        /// in Unity, IsPlaying turns false once such a clip finishes.
        /// </summary>
        public bool IsPlaying(string animation)
        {
            var state = this[animation];
            return state != null && state.enabled;
        }
    }
}

/*
 * Drives legacy Animation playback from tag tables. Attach copies the clips of this object's
 * Animation onto a target object, removing any Animator there. It then sets each clip's wrap mode,
 * layer and blend mode from the sorted animationTypes table. CreateControl hands out a pooled
 * AnimationControl bound to this component. That control resolves a requested tag to one clip: it
 * intersects the tag's items with the items of each active state and keeps the lowest priority. It
 * also picks a facing clip from the "lock" tag by angle. AnimMap is built on the first lookup, and
 * every control shares the static scratch collections.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

namespace Module
{
    public class MovementAnimation : Movement
    {
        /// <summary>
        /// One tag entry: the clips that can satisfy the tag, each with a priority where lower
        /// wins. Tags become AnimMap keys, so a repeated tag makes Dictionary.Add throw while the
        /// map is built.
        /// </summary>
        [Serializable]
        struct AnimationData
        {
            public string tag;
            public AnimationItem[] items;
        }

        /// <summary>
        /// Names must be unique within one tag's items, because selection adds them as dictionary
        /// keys.
        /// </summary>
        [Serializable]
        struct AnimationItem
        {
            public int priority;
            public string name;
        }

        /// <summary>
        /// AnimationType.type is cast to this enum, so the declared order fixes the numbers: Lock
        /// is 0 and Normal is 4. Normal and any value outside 0 to 3 fall to the default case,
        /// which plays once on layer 2.
        /// </summary>
        enum Type
        {
            Lock,
            Loop,
            Clamp,
            Additive,
            Normal,
        }

        /// <summary>
        /// Per-clip playback setup, looked up by clip name with Array.BinarySearch. The array must
        /// therefore be sorted by name in ordinal order.
        /// </summary>
        [Serializable]
        struct AnimationType
        {
            public string name;
            public int type;
        }

        /// <summary>
        /// Compares names only, ordinally, so a search key needs just the name and the type field
        /// is ignored.
        /// </summary>
        class AnimationTypeComparer : IComparer<AnimationType>
        {
            public static readonly IComparer<AnimationType> Default = new AnimationTypeComparer();

            public int Compare(AnimationType x, AnimationType y)
            {
                return string.Compare(x.name, y.name, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Per-object playback state taken from a pool. current is the clip last cross-faded on
        /// layer 0. states holds the active state tags that narrow which clip a tag resolves to.
        /// </summary>
        class AnimationControl : Pool.Resetable<AnimationControl>, Control
        {
            public MovementAnimation movement;
            public Animation animation;
            public string current;
            public float speed = 1;
            public readonly List<string> states = new List<string>();

            bool Control.Release()
            {
                return Release();
            }

            protected override bool Reset()
            {
                states.Clear();
                speed = 1;
                current = null;
                animation = null;
                movement = null;
                return true;
            }

            /// <summary>
            /// Stores the speed for later Play calls and applies it at once only to current; clips
            /// already running on layers 1 and 2 keep their speed.
            /// </summary>
            public void UpdateSpeed(float speed)
            {
                this.speed = speed;
                if (current != null) animation[current].speed = speed;
            }

            private bool GetBestName(ref string name, List<string> states)
            {
                // Built once from the serialized animations; while AnimMap is non-null, later
                // changes to animations are not seen.
                if (movement.AnimMap == null)
                {
                    movement.AnimMap = new Dictionary<string, AnimationItem[]>();
                    for (var i = 0; i < movement.animations.Length; ++i)
                    {
                        AnimationData data = movement.animations[i];
                        movement.AnimMap.Add(data.tag, data.items);
                    }
                }

                AnimationItem[] items;
                if (!movement.AnimMap.TryGetValue(name, out items))
                    return false;

                for (int i = 0; i < items.Length; i++)
                {
                    AnimationItem item = items[i];
                    priorities.Add(item.name, item.priority);
                }

                // Each state narrows the set to clips that also appear under that state's tag,
                // taking the state's priority for them. Example: tag walk has a:1 and b:2, and
                // state armed has b:5 and c:0, which leaves only b with priority 5. A state with
                // no tag entry fails the whole lookup.
                for (int i = 0; i < states.Count; ++i)
                {
                    if (!movement.AnimMap.TryGetValue(states[i], out items))
                    {
                        priorities.Clear();
                        return false;
                    }

                    for (int j = 0; j < items.Length; j++)
                    {
                        AnimationItem item = items[j];
                        if (priorities.ContainsKey(item.name))
                            prioritiestmp.Add(item.name, item.priority);
                    }

                    // 交换
                    var exch = prioritiestmp;
                    prioritiestmp = priorities;
                    priorities = exch;

                    // After the swap the narrowed set is in priorities, and clearing the other
                    // dictionary leaves it empty for the next state.
                    prioritiestmp.Clear();
                }

                if (priorities.Count == 0)
                    return false;

                // Keeps the lowest priority and picks uniformly among ties. The k-th tie replaces
                // the pick when Random.Range(0, k) returns 0, a 1-in-k chance. With three ties,
                // the second replaces the first at odds 1/2 and the third replaces the pick at
                // odds 1/3, so each ends up chosen at odds 1/3.
                using (var enumerator = priorities.GetEnumerator())
                {             
                    var lowest = int.MaxValue;
                    var count = 0;
                    while (enumerator.MoveNext())
                    {
                        var data = enumerator.Current;
                        var priority = data.Value;
                        if (priority > lowest)
                            continue;

                        if (priority < lowest)
                        {
                            lowest = priority;
                            count = 1;
                        }
                        else if (UnityEngine.Random.Range(0, ++count) != 0)
                            continue;

                        name = data.Key;
                    }
                }

                // priorities is static and shared by all controls, so each return path leaves it
                // empty.
                priorities.Clear();

                return true;
            }

            private static readonly List<string> EmptyStates = new List<string>();

            /// <summary>
            /// First tries the tag with all active states. If that fails and some states exist, it
            /// retries with the tag alone, so a state that rules out every clip does not block
            /// playback. With no states the retry would repeat the first attempt, so it returns
            /// false at once.
            /// </summary>
            private bool GetBestName(ref string name)
            {
                if (!GetBestName(ref name, states))
                {
                    if (states.Count == 0)
                        return false;

                    if (!GetBestName(ref name, EmptyStates))
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Same narrowing as GetBestName, but for the fixed lock tag. Instead of picking one
            /// clip, it leaves every clip tied at the lowest priority in lockresults. It writes
            /// lockresults only after all lookups succeed.
            /// </summary>
            private bool GetBestLockName(List<string> states)
            {
                if (movement.AnimMap == null)
                {
                    movement.AnimMap = new Dictionary<string, AnimationItem[]>();
                    for (var i = 0; i < movement.animations.Length; ++i)
                    {
                        AnimationData data = movement.animations[i];
                        movement.AnimMap.Add(data.tag, data.items);
                    }
                }

                AnimationItem[] items;
                if (!movement.AnimMap.TryGetValue("lock", out items))
                    return false;

                for (int i = 0; i < items.Length; i++)
                {
                    AnimationItem item = items[i];
                    priorities.Add(item.name, item.priority);
                }

                for (int i = 0; i < states.Count; ++i)
                {
                    if (!movement.AnimMap.TryGetValue(states[i], out items))
                    {
                        priorities.Clear();
                        return false;
                    }

                    for (int j = 0; j < items.Length; j++)
                    {
                        AnimationItem item = items[j];
                        if (priorities.ContainsKey(item.name))
                            prioritiestmp.Add(item.name, item.priority);
                    }

                    // 交换
                    var exch = prioritiestmp;
                    prioritiestmp = priorities;
                    priorities = exch;

                    prioritiestmp.Clear();
                }

                if (priorities.Count == 0)
                    return false;

                using (var enumerator = priorities.GetEnumerator())
                {
                    var lowest = int.MaxValue;
                    while (enumerator.MoveNext())
                    {
                        var data = enumerator.Current;
                        var priority = data.Value;
                        if (priority > lowest)
                            continue;

                        if (priority < lowest)
                        {
                            lowest = priority;
                            lockresults.Clear();
                        }

                        lockresults.Add(data.Key);
                    }
                }

                priorities.Clear();

                return true;
            }

            // results 必须是 name-deg 格式
            private string GetBestLockName(float angle)
            {
                // Takes the angle in radians. It returns the lock clip nearest that direction, or
                // the straight-ahead walk or run clip, or null when neither resolves.
                lockresults.Clear();

                if (!GetBestLockName(states))
                {
                    if (states.Count == 0)
                        return null;

                    if (!GetBestLockName(EmptyStates))
                        return null;
                }

                // Unity是顺时针
                // deg: 北0西90东-90南180
                angle *= Mathf.Rad2Deg;

                // Distance of the best candidate so far. It starts unbounded, so any lock clip
                // wins when no walk or run clip resolves.
                var delta = float.MaxValue;
                // results:ws wd ws+15 wd-35 等,name-角度,取角度 0 45 60
                var minname = "walk";
                // The straight-ahead candidate is the best walk clip, else the best run clip, with
                // the same state narrowing as Play.
                if (!GetBestName(ref minname))
                {
                    minname = "run";
                    if (!GetBestName(ref minname)) minname = null;
                }
                if (minname != null) delta = Math.Abs(Mathf.DeltaAngle(angle, 0)) + 0.9f; // +0.9比45稍大的 5度是 1 避免闪烁
                // A lock clip must end in '-' and an integer angle in degrees; names without '-'
                // are skipped. The closest angle wins, and the baseline carries an extra 0.9
                // degrees. At 22.5 degrees the baseline scores 23.4 and a clip ending -45 scores
                // 22.5, so that clip is chosen.
                for (var i = 0; i < lockresults.Count; ++i)
                {
                    var index = lockresults[i].LastIndexOf('-');
                    if (index >= 0)
                    {
                        var test = Math.Abs(Mathf.DeltaAngle(angle, int.Parse(lockresults[i].Substring(index + 1))));
                        if (delta > test)
                        {
                            delta = test;
                            minname = lockresults[i];
                        }
                    }
                }

                return minname;
            }

            /// <summary>
            /// Resolves the tag to a clip, then starts it according to the layer set in Attach.
            /// Layer 0 cross-fades over 0.2 seconds and is skipped when that clip is already
            /// current. Layer 1 blends its weight to 1 over 0.2 seconds. Any other layer plays
            /// directly. Only layer 0 updates current.
            /// </summary>
            public bool Play(string name)
            {
                if (!GetBestName(ref name))
                {
                    return false;
                }

                var state = animation[name];

                state.speed = speed;

                switch (state.layer)
                {
                    case 0:
                        if (current != name)
                        {
                            current = name;
                            animation.CrossFade(name, 0.2f);
                        }
                        break;
                    case 1:
                        animation.Blend(name, 1f, 0.2f);
                        break;
                    default:
                        animation.Play(name);
                        break;
                }

                return true;
            }

            /// <summary>
            /// Cross-fades to the chosen facing clip unless it is already current. It records
            /// current but does not apply speed to the clip.
            /// </summary>
            public bool LockFace(float angle)
            {
                string name = GetBestLockName(angle);
                if (name == null) return false;
                if (current != name)
                {
                    current = name;
                    animation.CrossFade(name, 0.2f);
                }
                return true;
            }

            /// <summary>
            /// Kept free of duplicates, so one RemoveState call fully clears a state.
            /// </summary>
            public void AddState(string name)
            {
                for (var i = 0; i < states.Count; i++)
                {
                    if (states[i] == name)
                        return;
                }

                states.Add(name);
            }

            public void RemoveState(string name)
            {
                for (var i = 0; i < states.Count; i++)
                {
                    if (states[i] == name)
                    {
                        states.RemoveAt(i);
                        break;
                    }
                }
            }

            public void Update(double time)
            {

            }
        }

        [SerializeField]
        AnimationData[] animations = new AnimationData[0];
        [SerializeField]
        AnimationType[] animationTypes = new AnimationType[0];

        /// <summary>
        /// Filled by the controls on their first lookup and then reused by all controls of this
        /// component.
        /// </summary>
        private Dictionary<string, AnimationItem[]> AnimMap;

        /// <summary>
        /// Static scratch dictionaries: priorities holds the candidate set and prioritiestmp
        /// receives the narrowed set before the two are swapped.
        /// </summary>
        private static Dictionary<string, int> priorities = new Dictionary<string, int>();
        private static Dictionary<string, int> prioritiestmp = new Dictionary<string, int>();
        /// <summary>
        /// Filled by the lock lookup with every clip tied at the lowest lock priority.
        /// </summary>
        private static readonly List<string> lockresults = new List<string>();

        /// <summary>
        /// The Animator on go is destroyed even when there are no clips to copy and the method
        /// returns early.
        /// </summary>
        public override void Attach(GameObject go)
        {
            var animator = go.GetComponent<Animator>();
            if (animator != null) DestroyImmediate(animator);

            var target = go.GetComponent<Animation>();
            var source = GetComponent<Animation>();

            if (source == null || source.GetClipCount() <= 0) return;

            if (target == null)
            {
                target = go.AddComponent<Animation>();
            }
            else
            {
                //先清除AnimationState缓存
                var list = Pool.Acquire<List<string>>();
                // Existing clip names are gathered first and removed only after enumeration ends.
                // The pooled list is cleared before it is released.
                foreach (AnimationState state in target)
                {
                    list.Add(state.name);
                }
                for (var i = 0; i < list.Count; ++i)
                {
                    target.RemoveClip(list[i]);
                }
                list.Clear();
                Pool.Release(list);
            }

            foreach (AnimationState state in source)
            {
                var clip = state.clip;
                var name = state.name;
                target.AddClip(clip, name);
                // 名字存在
                var data = target[name];
                // Clips with no animationTypes entry keep the Animation defaults. Lock and Loop
                // get identical settings here.
                var index = Array.BinarySearch(animationTypes, new AnimationType { name = name }, AnimationTypeComparer.Default);
                if (index >= 0)
                {
                    switch ((Type)animationTypes[index].type)
                    {
                        case Type.Lock:
                            data.wrapMode = WrapMode.Loop;
                            data.layer = 0;
                            break;
                        case Type.Loop:
                            data.wrapMode = WrapMode.Loop;
                            data.layer = 0;
                            break;
                        case Type.Clamp:
                            data.wrapMode = WrapMode.ClampForever;
                            data.layer = 0;
                            break;
                        case Type.Additive:
                            data.wrapMode = WrapMode.Once;
                            data.layer = 1;
                            data.blendMode = AnimationBlendMode.Additive;
                            break;
                        default:
                            data.wrapMode = WrapMode.Once;
                            data.layer = 2;
                            break;
                    }
                }
            }

            target.clip = source.clip;
        }

        /// <summary>
        /// Play and LockFace use the Animation found here, so go needs the clips and layers that
        /// Attach copies.
        /// </summary>
        public override Control CreateControl(GameObject go)
        {
            var animation = go.GetComponent<Animation>();
            var control = Pool.Resetable<AnimationControl>.Acquire();
            control.movement = this;
            control.animation = animation;
            return control;
        }

        /// <summary>
        /// Plays a clip on this object directly by name, bypassing tag resolution. It reapplies the
        /// type settings and stops all other clips. A name that is not a clip here, or that has no
        /// animationTypes entry, is ignored.
        /// </summary>
        protected override void RawPlay(string name)
        {
            // PlayMode 莫名其妙,需要强制停止

            var animation = gameObject.GetComponent<Animation>();
            if (animation != null)
            {
                var data = animation[name];
                if (data != null)
                {
                    var index = Array.BinarySearch(animationTypes, new AnimationType { name = name }, AnimationTypeComparer.Default);
                    if (index >= 0)
                    {
                        switch ((Type)animationTypes[index].type)
                        {
                            case Type.Lock:
                                data.wrapMode = WrapMode.Loop;
                                data.layer = 0;
                                break;
                            case Type.Loop:
                                data.wrapMode = WrapMode.Loop;
                                data.layer = 0;
                                break;
                            case Type.Clamp:
                                data.wrapMode = WrapMode.ClampForever;
                                data.layer = 0;
                                break;
                            case Type.Additive:
                                data.wrapMode = WrapMode.Once;
                                data.layer = 1;
                                data.blendMode = AnimationBlendMode.Additive;
                                break;
                            default:
                                data.wrapMode = WrapMode.Once;
                                data.layer = 2;
                                break;
                        }

                        animation.Play(name, PlayMode.StopAll);
                    }
                }
            }
        }

        /// <summary>
        /// Configured clip names in table order, which is sorted by name.
        /// </summary>
        protected override string[] AllNames()
        {
            var result = new string[animationTypes.Length];
            for (var i = 0; i < result.Length; ++i)
                result[i] = animationTypes[i].name;
            return result;
        }
    }

}

/*
 * Tests actors built from asset bundles. Before each test, a Game with three bundles is written
 * and loaded: a bare model, an Animator prefab, and a movement prefab with clips, tag lists and
 * clip types. NPCs, models and movements are then created from those paths. The NPC test follows
 * one NPC through its define's callbacks, through destruction into the free pool, and through
 * reuse. The animation test checks how tags, added states, priorities, layers and facing angles
 * decide which clip plays, with Game.Frames driving the frames where loading is not immediate.
 */
using System.Collections.Generic;
using Module;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ActorTest
    {
        private const string ModelName = "Assets/Models/npc.prefab";
        private const string MovementName = "Assets/Movements/npc.prefab";
        private const string AnimatorName = "Assets/Movements/animator.prefab";

        /// <summary>
        /// The NPC reads its speeds, size and model paths from this define. The counters and the
        /// last model passed to Load let the tests see which callbacks ran and what was loaded.
        /// </summary>
        private class Define : GameActor.Define
        {
            public int births, deaths;
            public Model loaded;

            public bool block { get; set; }
            public string model { get { return ModelName; } }
            public string animation { get { return MovementName; } }
            public float runspeed { get { return 3; } }
            public float walkspeed { get { return 1; } }
            public float radius { get { return 0.5f; } }
            public float volume { get { return 2; } }

            public void Birth(Actor actor)
            {
                births++;
            }

            public void Death(Actor actor)
            {
                deaths++;
            }

            public void Load(Actor actor, Model model)
            {
                loaded = model;
            }
        }

        private static void Load()
        {
            var game = new Game();
            game.bundles[ModelName] = "{\"Animation\": {\"clips\": [\"old\"]}}";
            game.bundles[AnimatorName] = "{\"Animator\": {\"runtimeAnimatorController\": \"npc\"}, \"Module.MovementAnimator\": {}}";
            // Each tag lists clip names with priorities. animationTypes gives every clip a type
            // number, which the animation test checks against wrap mode and layer.
            game.bundles[MovementName] = "{\"Animation\": {\"clips\": [\"idle\", \"walk\", \"run\", \"hit\", \"die\", \"lock-0\", \"lock-90\", \"lock-180\"]},"
                + "\"Module.MovementAnimation\": {\"animations\": ["
                + "{\"tag\": \"idle\", \"items\": [{\"priority\": 1, \"name\": \"idle\"}]},"
                + "{\"tag\": \"move\", \"items\": [{\"priority\": 2, \"name\": \"walk\"}, {\"priority\": 1, \"name\": \"run\"}]},"
                + "{\"tag\": \"slow\", \"items\": [{\"priority\": 0, \"name\": \"walk\"}, {\"priority\": 0, \"name\": \"idle\"}]},"
                + "{\"tag\": \"walk\", \"items\": [{\"priority\": 0, \"name\": \"walk\"}]},"
                + "{\"tag\": \"hit\", \"items\": [{\"priority\": 0, \"name\": \"hit\"}]},"
                + "{\"tag\": \"die\", \"items\": [{\"priority\": 0, \"name\": \"die\"}]},"
                + "{\"tag\": \"lock\", \"items\": [{\"priority\": 0, \"name\": \"lock-0\"}, {\"priority\": 0, \"name\": \"lock-90\"}, {\"priority\": 0, \"name\": \"lock-180\"}]}],"
                + "\"animationTypes\": [{\"name\": \"die\", \"type\": 4}, {\"name\": \"hit\", \"type\": 3}, {\"name\": \"idle\", \"type\": 1}, {\"name\": \"lock-0\", \"type\": 0},"
                + "{\"name\": \"lock-180\", \"type\": 0}, {\"name\": \"lock-90\", \"type\": 0}, {\"name\": \"run\", \"type\": 1}, {\"name\": \"walk\", \"type\": 2}]}}";
            game.Load();
        }

        private static Animation Animation(Model model)
        {
            return model.gameObject.GetComponent<Animation>();
        }

        [Fact]
        public void NPCIsBuiltThroughItsDefineAndPooled()
        {
            Load();
            // With block true the model is in place as soon as Create returns, as the asserts
            // right after it show. The second Create runs with it false, and the model then
            // appears only after frames run.
            var define = new Define { block = true };
            // Only resource id 7 has a define. The first argument of Create becomes the NPC's Id,
            // as the second Create shows with Id 2.
            NPC.GetDefine = delegate (int resid) { return resid == 7 ? define : null; };
            var npc = NPC.Create(1, 7);
            Assert.Equal("NPC - 7", npc.gameObject.name);
            Assert.Equal(NPC.Layer, npc.gameObject.layer);
            Assert.Equal("NPC", npc.transform.parent.gameObject.name);
            Assert.Equal(new[] { 3, 1, 0.5f, 2 }, new[] { npc.runspeed, npc.walkspeed, npc.radius, npc.volume });
            Assert.Equal(1, define.births);
            Assert.Equal(MovementName, define.loaded.Movement);
            Assert.True(Animation(define.loaded).IsPlaying("idle"));

            // Destroy runs Death once and destroys the model's GameObject. It keeps the NPC, now
            // under the FreeNPC parent, instead of discarding it.
            npc.Destroy();
            Assert.Equal(1, define.deaths);
            Assert.Null(define.loaded.gameObject);
            Assert.Equal("FreeNPC", npc.transform.parent.gameObject.name);

            define.block = false;
            // A Create for the same define gives back the pooled object with the new id. It
            // returns under the NPC parent once its model has loaded.
            Assert.Same(npc, NPC.Create(2, 7));
            Assert.Equal(2, npc.Id);
            Assert.Null(define.loaded.gameObject);
            Game.Frames();
            Assert.True(Animation(define.loaded).IsPlaying("idle"));
            Assert.Equal("NPC", npc.transform.parent.gameObject.name);
        }

        [Fact]
        public void AnimationChoiceFollowsTagsStatesPrioritiesAndLayers()
        {
            Load();
            var model = Model.Create(ModelName, new Vector3(), Quaternion.identity);
            model.Movement = MovementName;
            var animation = Animation(model);
            var control = model.Control;
            Assert.Null(animation["old"]);
            // The expected wrap modes and layers follow the type numbers in animationTypes.
            // lock-90 is type 0 (Loop, layer 0), walk is type 2 (ClampForever, layer 0), hit is
            // type 3 (Once, additive, layer 1) and die is type 4 (Once, layer 2).
            Assert.Equal(new object[] { WrapMode.Loop, 0 }, new object[] { animation["lock-90"].wrapMode, animation["lock-90"].layer });
            Assert.Equal(new object[] { WrapMode.ClampForever, 0 }, new object[] { animation["walk"].wrapMode, animation["walk"].layer });
            Assert.Equal(new object[] { WrapMode.Once, 1, AnimationBlendMode.Additive }, new object[] { animation["hit"].wrapMode, animation["hit"].layer, animation["hit"].blendMode });
            Assert.Equal(new object[] { WrapMode.Once, 2 }, new object[] { animation["die"].wrapMode, animation["die"].layer });

            // Tag move lists walk at priority 2 and run at priority 1, and with no state added run
            // is what plays.
            Assert.True(control.Play("move"));
            Assert.True(animation.IsPlaying("run"));
            // While the slow state is added, move plays walk, a clip that tag slow also lists.
            // Slow is added twice and removed once, and with unknown added next, move plays run
            // again.
            control.AddState("slow");
            control.AddState("slow");
            Assert.True(control.Play("move"));
            Assert.True(animation.IsPlaying("walk"));
            Assert.False(animation.IsPlaying("run"));
            control.RemoveState("slow");
            control.AddState("unknown");
            Assert.True(control.Play("move"));
            Assert.True(animation.IsPlaying("run"));
            // 80 / Rad2Deg turns 80 degrees into radians before it is passed to LockFace.
            Assert.True(control.LockFace(80 / Mathf.Rad2Deg));
            control.RemoveState("unknown");
            // A tag that no animation defines makes Play return false.
            Assert.False(control.Play("none"));

            var chosen = new HashSet<string>();
            // Slow's walk and idle share priority 0, and the test expects both to turn up within
            // 60 plays, so the tie is not settled the same way every time.
            for (var i = 0; i < 60; ++i)
            {
                control.Play("slow");
                chosen.Add(animation.IsPlaying("walk") ? "walk" : "idle");
            }
            Assert.Equal(2, chosen.Count);

            // Hit and die were asserted above to sit on layers 1 and 2, and all three clips are
            // expected to play at once.
            control.Play("idle");
            control.Play("hit");
            control.Play("die");
            Assert.True(animation.IsPlaying("idle") && animation.IsPlaying("hit") && animation.IsPlaying("die"));

            // The lock clip nearest the angle plays. 80 degrees is 10 from lock-90, -170 is 10
            // from lock-180, and 0 is exactly lock-0.
            Assert.True(control.LockFace(80 / Mathf.Rad2Deg));
            Assert.True(animation.IsPlaying("lock-90"));
            control.LockFace(-170 / Mathf.Rad2Deg);
            Assert.True(animation.IsPlaying("lock-180"));
            control.LockFace(0);
            Assert.True(animation.IsPlaying("lock-0"));
            // The speed passed to UpdateSpeed is read back from the lock clip that is playing.
            control.UpdateSpeed(2);
            Assert.Equal(2, animation["lock-0"].speed);
        }

        [Fact]
        public void MovementPreviewListsAndPlaysItsNames()
        {
            Load();
            var movement = ((GameObject)Resource.Load(MovementName)).GetComponent<Movement>();
            // Names gives the clip names of animationTypes in the same sorted order.
            Assert.Equal(new[] { "die", "hit", "idle", "lock-0", "lock-180", "lock-90", "run", "walk" }, movement.Names());
            movement.Preview("hit");
            Assert.True(movement.GetComponent<Animation>().IsPlaying("hit"));
        }

        [Fact]
        public void AnimatorMovementAttachesItsControllerAndRemovesAnimation()
        {
            Load();
            var model = Model.Create(ModelName, new Vector3(), Quaternion.identity);
            model.Movement = AnimatorName;
            // With an Animator movement, the model loses its Animation and gains the prefab's
            // Animator with the named controller, and Control is null.
            Assert.Null(model.gameObject.GetComponent<Animation>());
            Assert.Equal("npc", model.gameObject.GetComponent<Animator>().runtimeAnimatorController.name);
            Assert.Null(model.Control);
        }
    }
}

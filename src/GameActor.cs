/*
 * Abstract actor whose model, movement values and lifecycle hooks come from a Define object that
 * subclasses assign. OnLoad copies speeds, radius and volume out through ref parameters and
 * creates the model. It then hands the model to Define.Load and applies the movement animation.
 * Birth and death are forwarded to Define. When the model is ready, modelload calls PlayState.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace Module
{
    public abstract class GameActor : Actor
    {
        [Export]
        public interface Define
        {
            void Birth    (Actor actor);
            void Death    (Actor actor);
            void Load     (Actor actor,Model model);

            bool   block      { get; }
            string model      { get; }
            string animation  { get; }
            float  runspeed   { get; }
            float  walkspeed  { get; }
            float  radius     { get; }
            float  volume     { get; }
        }

        /// <summary>
        /// Resolves a resource id to its Define; NPC.Create uses it to fill define.
        /// </summary>
        public delegate Define DefineFind(int resid);

        protected Define define;
        /// <summary>
        /// Built once in the constructor, so every non-blocking Model.Create receives the same
        /// delegate instance.
        /// </summary>
        readonly Work _onload;

        protected GameActor()
        {
            _onload = modelload;
        }

        /// <summary>
        /// define must be assigned before this runs, because every value set here is read from it.
        /// </summary>
        protected override Model OnLoad(Vector3 position, Quaternion rotation, ref float runspeed, ref float walkspeed, ref float radius,ref float volume)
        {
            runspeed   = define.runspeed;
            walkspeed  = define.walkspeed;
            radius     = define.radius;
            volume     = define.volume;
            Model model;
            // With block set, the model is created without a callback and PlayState runs right
            // away. Otherwise _onload is passed to Model.Create, and PlayState runs only when that
            // delegate is invoked.
            if (define.block)
            {
                model = Model.Create(define.model, position, rotation);
                modelload();
            }
            else
            {
                model = Model.Create(define.model, position, rotation, _onload);
            }
            
            // Runs in both branches right after Model.Create; it does not wait for _onload.
            define.Load(this,model);

            var animation = define.animation;
            // A null or empty animation leaves model.Movement as Model.Create set it.
            if (!string.IsNullOrEmpty(animation))
            {
                model.Movement = animation;
            }
            return model;
        }

        protected override void OnBirth()
        {
            define.Birth(this);
        }

        protected override void OnDeath()
        {
            define.Death(this);
        }

        private void modelload()
        {
            PlayState();
        }
    }
}

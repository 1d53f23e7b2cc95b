/*
 * Switches a target to Mecanim: any legacy Animation on it is destroyed, and if this object's
 * Animator has a controller, the target gets an Animator sharing it.
 */
using UnityEngine;

namespace Module
{
    public class MovementAnimator : Movement
    {

        public override void Attach(GameObject go)
        {
            // 都存在只删除MovementAnimation
            var animation = go.GetComponent<Animation>();
            if (animation != null) DestroyImmediate(animation);

            var target = go.GetComponent<Animator>();
            var source = GetComponent<Animator>();

            if (source != null && source.runtimeAnimatorController != null)
            {
                if (target == null) target = go.AddComponent<Animator>();
                target.runtimeAnimatorController = source.runtimeAnimatorController;
            }
        }
    }

}

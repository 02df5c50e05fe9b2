/*
 * Makes a game object follow the pose of another object, its role, by copying transforms after
 * each update. Setting Role subscribes to the role's Destroying event, rebuilds a list of source
 * and target pairs by walking the role's hierarchy and matching children by name, and raises
 * RoleChangedEvent. Animate copies local position, rotation or scale for each pair, as the flags
 * choose, then moves the actor's world position and rotation to the role's. Activation and
 * deactivation raise root-routed events carrying the actor, and deactivation, destruction or the
 * role's own destruction clear the role.
 */
using Ixtarex.Aspects;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    [Scriptable]
    [Component("Animation/Actor", false)]
    public class ActorComponent : Component
    {
        public static readonly RoutedEvent<ActorActivatedEventArgs> ActorActivatedEvent = new RoutedEvent<ActorActivatedEventArgs>(RoutingStrategy.Root);
        public static readonly RoutedEvent<ActorDeactivatedEventArgs> ActorDeactivatedEvent = new RoutedEvent<ActorDeactivatedEventArgs>(RoutingStrategy.Root);

        public class RoleChangedEventArgs : EventArgs
        {
            public readonly ActorComponent Actor;

            public RoleChangedEventArgs(ActorComponent actor)
            {
                Actor = actor;
            }
        }

        private RoleComponent role;

        public RoleComponent Role
        {
            get
            {
                return role;
            }
            set
            {
                // Assigning the role that is already set does nothing, so bindings are not rebuilt
                // and the event is not raised again.
                if (role != value)
                {
                    if (role != null)
                    {
                        // Unsubscribing from the old role keeps its later destruction from
                        // clearing the new role.
                        role.Destroying -= OnRoleDestroyed;
                    }

                    role = value;

                    if (role != null)
                    {
                        role.Destroying += OnRoleDestroyed;
                    }

                    // Reset so that, with AnimateAtFirstFrameOnly set, a new role is still applied
                    // once on the next post-update.
                    firstUpdateMade = false;

                    UpdateBindings();
                    RoleChangedEvent?.Invoke(this, new RoleChangedEventArgs(this));
                }
            }
        }

        public bool AnimateChildPosition { get; set; }
        public bool AnimateChildRotation { get; set; } = true;
        public bool AnimateChildScale { get; set; }
        public bool AnimateAtFirstFrameOnly { get; set; } = false;

        public event EventHandler<RoleChangedEventArgs> RoleChangedEvent;

        private bool firstUpdateMade = false;

        public override void OnPostUpdate()
        {
            // With AnimateAtFirstFrameOnly set, animation runs until one Animate call with a role
            // has been made. After a role change, the first post-update animates and later ones
            // skip.
            if (!this.AnimateAtFirstFrameOnly || !this.firstUpdateMade)
            {
                Animate();
            }
        }

        public void Animate()
        {
            if (Role == null)
            {
                return;
            }

            // Set only after the null check, so frames without a role don't count as the first
            // update.
            this.firstUpdateMade = true;
            this.GameObject.BeginTransformUpdate();
            // The list includes the role's root paired with this object itself, unless that root
            // is editor-only, so the root's local transform is copied too before its world pose is
            // overwritten below.
            foreach (var childPair in bindings)
            {
                if (AnimateChildPosition)
                {
                    childPair.Item2.LocalPosition = childPair.Item1.LocalPosition;
                }
                if (AnimateChildRotation)
                {
                    childPair.Item2.LocalRotation = childPair.Item1.LocalRotation;
                }
                if (AnimateChildScale)
                {
                    childPair.Item2.LocalScale = childPair.Item1.LocalScale;
                }
            }

            // Only world position and rotation are matched here. The actor root's scale changes
            // only through its binding pair when AnimateChildScale is set.
            this.GameObject.WorldPosition = Role.GameObject.WorldPosition;
            this.GameObject.WorldRotation = Role.GameObject.WorldRotation;
            this.GameObject.EndTransformUpdate();
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Clearing through the property also unsubscribes from the role's Destroying event and
            // drops the bindings.
            Role = null;
        }

        public override void OnActivate()
        {
            base.OnActivate();
            this.World.RaiseEvent(ActorActivatedEvent, new ActorActivatedEventArgs(this));
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            // The role is cleared before the event is raised, so handlers see an actor with no
            // role, and a reactivated actor needs its role set again.
            Role = null;
            this.World.RaiseEvent(ActorDeactivatedEvent, new ActorDeactivatedEventArgs(this));
        }

        /// <summary>
        /// Pairs source with target, then recurses into each source child that FindTarget can match
        /// under target. Unmatched children are skipped along with their whole subtrees.
        /// Editor-only sources get no pair, but their children are still visited.
        /// </summary>
        private void Bind(GameObject source, GameObject target)
        {
            if (bindings == null)
            {
                bindings = new List<Tuple<GameObject, GameObject>>();
            }

            if (!source.IsEditorOnly())
            {
                bindings.Add(new Tuple<GameObject, GameObject>(source, target));
            }

            foreach (var child in source.Children)
            {
                var targetChild = this.FindTarget(child, target);
                if (targetChild != null)
                {
                    this.Bind(child, targetChild);
                }
            }
        }

        /// <summary>
        /// Tries a child of targetParent with the same name first. Otherwise it returns the first
        /// target child that has a child named like source's first child, for example source "Arm"
        /// with first child "Hand" matches target "Arm_L" if Arm_L has a child "Hand". Returns null
        /// if neither matches or source has no children.
        /// </summary>
        private GameObject FindTarget(GameObject source, GameObject targetParent)
        {
            GameObject targetChild = targetParent.GetChildByName(source.Name, false);
            if (targetChild != null)
            {
                return targetChild;
            }

            // Try to guess by unique child name (if the source name doesn't exist under target)
            if (source.ChildrenCount > 0)
            {
                string childName = source.Children.First().Name;

                foreach (var target in targetParent.Children)
                {
                    if (target.Children.Select(y => y.Name).Contains(childName))
                    {
                        return target;
                    }
                }
            }

            return null;
        }

        private List<Tuple<GameObject, GameObject>> bindings;

        private void UpdateBindings()
        {
            if (role == null)
            {
                bindings = null;
                return;
            }

            // Cleared before Bind so Bind starts a fresh list instead of appending to the old
            // pairs.
            bindings = null;
            this.Bind(role.GameObject, this.GameObject);
        }

        /// <summary>
        /// Handles the role's Destroying event so the actor drops a destroyed role, which also
        /// unsubscribes and clears bindings.
        /// </summary>
        private void OnRoleDestroyed(Component role)
        {
            Role = null;
        }

        [FastAccess]
        private abstract class IFastAccessSurrogate : Component
        {
        }

    }

    public class ActorActivatedEventArgs : RoutedEventArgs
    {
        public readonly ActorComponent Actor;

        public ActorActivatedEventArgs(ActorComponent actor)
        {
            this.Actor = actor;
        }
    }

    public class ActorDeactivatedEventArgs : RoutedEventArgs
    {
        public readonly ActorComponent Actor;

        public ActorDeactivatedEventArgs(ActorComponent actor)
        {
            this.Actor = actor;
        }
    }
}

/*
 * Keeps a cylinder obstacle in the world's global NavMeshComponent while this component is active
 * and that nav mesh uses tiles. The obstacle is added after start, on activation and during editor
 * updates when none is held, and it is removed on deactivation. A nav mesh bake clears the held
 * reference, so the next add creates a new obstacle.
 */
namespace Ixtarex.Engine
{
    using System;
    using System.ComponentModel;

    using Ixtarex.Sequences;
    using Ixtarex.Util;

    [Component("AI/Navigation/Tag Navigation Dynamic Cylinder Blocker")]
    public class TagNavMeshDynamicCylinderBlockerComponent : TagComponent
    {
        [Radius]
        public float Radius { get; set; } = 3.0f;
        public float Height { get; set; } = 3.0f;
        private NavMeshComponent navMeshComponent;
        /// <summary>
        /// Zero means no obstacle is held; AddObstacle only adds when it is zero, so repeated calls
        /// do not create duplicates.
        /// </summary>
        private int obstacleRef;

        protected override void OnCreate()
        {
            base.OnCreate();
            this.navMeshComponent = this.World.GetGlobalComponent<NavMeshComponent>();
            this.navMeshComponent.OnBakedNavMesh += this.OnBakedNavMesh;
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            if (this.Active)
            {
                this.AddObstacle();
            }
        }

        public override void OnEditorUpdate()
        {
            base.OnEditorUpdate();
            if (this.Active && this.obstacleRef == 0)
            {
                // Passing false lets the editor place the obstacle before the component has
                // started.
                this.AddObstacle(false);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            this.navMeshComponent.OnBakedNavMesh -= this.OnBakedNavMesh;
        }

        public override void OnActivate()
        {
            base.OnActivate();
            this.AddObstacle();
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            this.RemoveObstacle();
        }

        private void AddObstacle(bool checkStarted = true)
        {
            // Nothing is added without a global nav mesh or when it does not use tiles.
            if (this.navMeshComponent == null || !this.navMeshComponent.UseTiles)
            {
                return;
            }

            if (this.obstacleRef == 0)
            {
                if (!checkStarted || this.Started)
                {
                    // The position is read once when the obstacle is added.
                    this.obstacleRef = this.navMeshComponent.AddCylinderObstacle(this.GameObject.WorldPosition, this.Radius, this.Height);
                }
            }
        }

        private void RemoveObstacle()
        {
            this.navMeshComponent.RemoveObstacle(this.obstacleRef);
            this.obstacleRef = 0;
        }

        private void OnBakedNavMesh(object sender, EventArgs e)
        {
            // After a bake the reference is only reset, with no removal call, so the next
            // AddObstacle creates a new one.
            this.obstacleRef = 0;
        }
    }
}

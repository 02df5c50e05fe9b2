using System;
#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Util;
using ComponentAttribute = Ixtarex.Engine.ComponentAttribute;

namespace Ixtarex.Engine
{
    using Math = System.Math;

    [Component("AI/Navigation/Tag Navigation Dynamic Box Blocker", false)]
    public class TagNavMeshDynamicBoxBlockerComponent : TagComponent
    {
        private NavMeshComponent navMeshComponent;
        private int obstacleRef;

        public AxisBox3 Box { get; set; } = AxisBox3.FromPointSize(Vector3.Zero, 3);

        protected override void OnCreate()
        {
            base.OnCreate();

            navMeshComponent = World.GetGlobalComponent<NavMeshComponent>();
            navMeshComponent.OnBakedNavMesh += OnBakedNavMesh;
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            if (Active)
            {
                AddObstacle();
            }
        }

        public override void OnEditorUpdate()
        {
            base.OnEditorUpdate();

            if (Active)
            {
                if (obstacleRef == 0)
                {
                    AddObstacle(false);
                }
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            navMeshComponent.OnBakedNavMesh -= OnBakedNavMesh;
        }

        public override void OnActivate()
        {
            base.OnActivate();

            AddObstacle();
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();

            RemoveObstacle();
        }

        void AddObstacle(bool checkStarted = true)
        {
            if (navMeshComponent == null || !navMeshComponent.UseTiles)
            {
                return;
            }

            if (obstacleRef == 0)
            {
                if (!checkStarted || Started)
                {
                    Vector3[] box = new Vector3[]
                    {
                        GameObject.WorldRotation * new Vector3(Box.MinEdge.X, Box.MinEdge.Y, Box.MinEdge.Z),
                        GameObject.WorldRotation * new Vector3(Box.MinEdge.X, Box.MinEdge.Y, Box.MaxEdge.Z),
                        GameObject.WorldRotation * new Vector3(Box.MaxEdge.X, Box.MinEdge.Y, Box.MaxEdge.Z),
                        GameObject.WorldRotation * new Vector3(Box.MaxEdge.X, Box.MinEdge.Y, Box.MinEdge.Z),
                    };

                    using (PinnedPointer pinned = new PinnedPointer(box))
                    {
                        obstacleRef = navMeshComponent.AddObstacle(GameObject.WorldPosition, (IntPtr) pinned, box.Length, Box.Extent.Y);
                    }
                }
            }
        }

        void RemoveObstacle()
        {
            navMeshComponent.RemoveObstacle(obstacleRef);
            obstacleRef = 0;
        }

        void OnBakedNavMesh(object sender, EventArgs e)
        {
            obstacleRef = 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Xunit;
using static Ixtarex.Tests.Engine.StartTests;

namespace Ixtarex.Tests.Engine
{
    [Collection("engine start")]
    public class PhysicsTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "physics-" + Guid.NewGuid().ToString("N"));

        public PhysicsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        void Play(string children, Action<GameApplication> check, string mode = "headless:") => PlayLevel(dir, children, check, mode);

        static string Body(string name, string position, string layer, string extra = "")
        {
            return "'" + name + "': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': " + position +
                ", 'RigidBodyComponent': { '$type': 'Ixtarex.Engine.RigidBodyComponent', 'Layer': '" + layer + "'" + extra + " } }";
        }

        [Fact]
        public void WorldQueriesAnswerFromTheLevelsBodiesThroughTheCollisionMatrix()
        {
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject',
                    'PhysicsComponent': { '$type': 'Ixtarex.Engine.PhysicsComponent', 'GameLayers': ['Water'] },
                    'PhysicsMaterialComponent': { '$type': 'Ixtarex.Engine.PhysicsMaterialComponent', 'MaterialId': 3 } },
                " + Body("Wall", "[0, 0, 5]", "Static", ", 'MaterialId': 3, 'HalfExtents': [1, 1, 1]") + @",
                " + Body("Crate", "[0, 0, 10]", "Dynamic") + @",
                " + Body("Ball", "[0, 0.8, 10]", "Dynamic"), app => OnAppThread(app, world =>
            {
                var physics = world.Physics;
                Assert.Equal(CollisionLayer.Reserved + 1, physics.NameToCollisionLayer("Water"));
                var wall = world.Root.GetChildByName("Wall").GetComponent<RigidBodyComponent>();
                var crate = world.Root.GetChildByName("Crate").GetComponent<RigidBodyComponent>();
                var ball = world.Root.GetChildByName("Ball").GetComponent<RigidBodyComponent>();
                var line = new Line3(Vector3.Zero, new Vector3(0, 0, 20));

                var closest = world.CollideClosestWithLine(line);
                Assert.True(closest.Collided);
                Assert.Equal(new Vector3(0, 0, 4), closest.CollisionPoint);
                Assert.Equal(new Vector3(0, 0, -1), closest.CollisionNormal);
                Assert.Same(wall, closest.Collider);
                Assert.Equal(3, closest.PhysicsMaterial.MaterialId);
                Assert.Equal(new ICollider[] { wall, crate }, world.CollideAllWithLine(line).Select(r => r.Collider).Take(2));
                Assert.False(world.CollideAnyWithLine(line, CollisionMask.Editor));

                // The default matrix: Static does not collide with Static, Dynamic with Dynamic does.
                Assert.Equal(new ICollider[] { ball }, world.CollideWithCollider(crate));
                physics.SetCollisionBetweenLayers(CollisionLayer.Dynamic, CollisionLayer.Dynamic, false);
                Assert.Empty(world.CollideWithCollider(crate));
                physics.SetCollisionBetweenLayers(CollisionLayer.Static, CollisionLayer.Dynamic, false);
                Assert.False(physics.CollisionMatrix[CollisionLayer.Dynamic, CollisionLayer.Static]);

                // QueryDynamic hits only Dynamic bodies: the wall in range is not pushed; the crate,
                // halfway out of range, gets half the magnitude.
                physics.ApplyImpulseInRange(new Vector3(0, 0, 8), 4, 10);
                Assert.Equal(Vector3.Zero, wall.LinearVelocity);
                Assert.Equal(new Vector3(0, 0, 5), crate.LinearVelocity);
                return 0;
            }));
        }

        [Fact]
        public void TriggerZonesRaiseEnteredAndExitedAsTargetsMoveInAndOut()
        {
            Play(@"'Walker': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [10, 0, 0] },
                'Box': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, 0],
                    'TriggerZoneBoxComponent': { '$type': 'Ixtarex.Engine.TriggerZoneBoxComponent', 'TargetPaths': ['/Walker'], 'TriggerOncePerTarget': true } },
                'Round': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, 0],
                    'TriggerZoneRadiusComponent': { '$type': 'Ixtarex.Engine.TriggerZoneRadiusComponent', 'TargetPaths': ['/Walker'], 'Radius': 2 } }", app =>
            {
                var events = new List<string>();
                OnAppThread(app, world =>
                {
                    foreach (var zone in world.Root.AllComponents.OfType<TriggerZoneComponent>())
                    {
                        var name = zone.GameObject.Name;
                        zone.Entered += (s, e) => events.Add(name + " entered by " + e.GameObject.Name);
                        zone.Exited += (s, e) => events.Add(name + " exited by " + e.GameObject.Name);
                    }
                    return 0;
                });
                // In both zones, then only in the radius, then out, twice over.
                foreach (var x in new[] { 0f, 1.5f, 10f, 0f, 10f })
                {
                    OnAppThread(app, w => w.Root.GetChildByName("Walker").LocalPosition = new Vector3(x, 0, 0));
                    Frames(app, 2);
                }
                Assert.Equal(new[] {
                    "Box entered by Walker", "Round entered by Walker", "Box exited by Walker", "Round exited by Walker",
                    "Round entered by Walker", "Round exited by Walker" }, events);
            });
        }

        [Fact]
        public void NavMeshBlockersPutTheirObstaclesOnTheMeshWhileActive()
        {
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject',
                    'NavMeshComponent': { '$type': 'Ixtarex.Engine.NavMeshComponent', 'UseTiles': true } },
                'Crate': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [4, 0, 0],
                    'TagNavMeshDynamicBoxBlockerComponent': { '$type': 'Ixtarex.Engine.TagNavMeshDynamicBoxBlockerComponent' } },
                'Pillar': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, 4],
                    'TagNavMeshDynamicCylinderBlockerComponent': { '$type': 'Ixtarex.Engine.TagNavMeshDynamicCylinderBlockerComponent', 'Radius': 1 } }",
                app => OnAppThread(app, world =>
            {
                var navMesh = world.GetGlobalComponent<NavMeshComponent>();
                var obstacles = navMesh.Obstacles.ToList();
                var prism = obstacles.OfType<Tuple<Vector3[], float>>().Single();
                // The default 3-unit box's bottom corners around the crate, 3 high.
                Assert.Equal(new Vector3(2.5f, -1.5f, -1.5f), prism.Item1[0]);
                Assert.Equal(new Vector3(5.5f, -1.5f, -1.5f), prism.Item1[3]);
                Assert.Equal(3, prism.Item2);
                Assert.Equal(Tuple.Create(new Vector3(0, 0, 4), 1f, 3f), obstacles.OfType<Tuple<Vector3, float, float>>().Single());

                world.Root.GetChildByName("Crate").GetComponent<TagNavMeshDynamicBoxBlockerComponent>().Enabled = false;
                Assert.Single(navMesh.Obstacles);
                return 0;
            }));
        }

        [Fact]
        public void NegativeVolumesOfTheNullAreaCutTheNavMeshInsideTheirPrism()
        {
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject',
                    'NavMeshComponent': { '$type': 'Ixtarex.Engine.NavMeshComponent' } },
                'Floor': { '$type': 'Ixtarex.Engine.GameObject', 'TagNavMeshComponent': { '$type': 'Ixtarex.Engine.TagNavMeshComponent' } },
                'Holes': { '$type': 'Ixtarex.Engine.GameObject', 'NavMeshVolumeComponent': { '$type': 'Ixtarex.Engine.NavMeshVolumeComponent', 'Volumes': [
                    { 'Center': [4, 0, 4], 'Size': [2, 2, 2] }, { 'Center': [-4, 5, -4], 'Size': [2, 2, 2] }, { 'Center': [-4, 0, 4], 'Size': [2, 2, 2], 'AreaID': 2 } ] } }",
                app => OnAppThread(app, world =>
            {
                var part = world.Root.GetChildByName("Floor").AddComponent<MeshComponent>().AddPart<FloorVertex>(PrimitiveType.IndexedTriangleList, 4, 6, null);
                part.SetVertices(new[] { new Vector3(-6, 0, -6), new Vector3(6, 0, -6), new Vector3(-6, 0, 6), new Vector3(6, 0, 6) }.Select(v => new FloorVertex { Position = v }).ToArray());
                part.SetIndices(new[] { 0, 2, 1, 1, 2, 3 });
                var navMesh = world.GetGlobalComponent<NavMeshComponent>();
                navMesh.Initialize();
                // Inside the first volume's ring there is no floor; beside it, above the second and
                // inside the third, of another area, there is.
                Assert.Equal(-1, navMesh.GetHeight(new Vector3(4, 1, 4)));
                Assert.Equal(1, navMesh.GetHeight(new Vector3(5.5f, 1, 4)));
                Assert.Equal(1, navMesh.GetHeight(new Vector3(-4, 1, -4)));
                Assert.Equal(1, navMesh.GetHeight(new Vector3(-4, 1, 4)));
                return 0;
            }), "");
        }

        [Fact]
        public void NegativeVolumeContourIsItsRotatedBottomRing()
        {
            var volume = new NavMeshVolume { Center = new Vector3(1, 0, 0), Size = new Vector3(2, 4, 6), Rotation = Angle.FromDegrees(90) };
            var ring = volume.ContourVertices.ToArray();
            Assert.Equal(4, ring.Length);
            Assert.True((ring[0] - new Vector3(-2, -2, 1)).Length < 1e-5f, ring[0].ToString());
        }
    
        [Fact]
        public void LodSwitchesWithHysteresisWhileTheWorldPlays()
        {
            Play(@"'Camera': { '$type': 'Ixtarex.Engine.GameObject', 'CameraComponent': { '$type': 'Ixtarex.Engine.CameraComponent' } },
                'Presets': { '$type': 'Ixtarex.Engine.GameObject', 'LODPresetComponent': { '$type': 'Ixtarex.Engine.LODPresetComponent', 'PresetName': 'Tree',
                    'PresetSettings': [ { 'MaxDistance': 10, 'Hysteresis': 2 }, { 'MaxDistance': 100, 'Hysteresis': 2 } ] } },
                'Tree': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, 5],
                    'LODComponent': { '$type': 'Ixtarex.Engine.LODComponent', 'LodPresetName': 'Tree' },
                    'Near': { '$type': 'Ixtarex.Engine.GameObject' }, 'Far': { '$type': 'Ixtarex.Engine.GameObject' } }", app =>
            {
                OnAppThread(app, w =>
                {
                    var tree = w.Root.GetChildByName("Tree");
                    return tree.GetComponent<LODComponent>().PresetLodObjects = new List<GameObject> { tree.GetChildByName("Near"), tree.GetChildByName("Far") };
                });
                var lods = new List<int>();
                // 11 keeps the near level (within 10 + 2), 13 leaves it, 11 keeps the far one, 9 comes back.
                foreach (var z in new[] { 0f, -6f, -8f, -6f, -4f })
                {
                    OnAppThread(app, w => w.Root.GetChildByName("Camera").LocalPosition = new Vector3(0, 0, z));
                    Frames(app, 2);
                    lods.Add(OnAppThread(app, w => w.Root.GetChildByName("Tree").GetComponent<LODComponent>().CurrentLod));
                }
                Assert.Equal(new[] { 0, 0, 1, 1, 0 }, lods);
                Assert.True(OnAppThread(app, w => w.Root.GetChildByName("Tree").GetChildByName("Near").Enabled && !w.Root.GetChildByName("Tree").GetChildByName("Far").Enabled));
            }, "");
        }
    
    
        [Fact]
        public void TechniqueMapErrorsNameTheirLine()
        {
            var e = Assert.Throws<GraphicsException>(() => TechniqueMapModule.FromString(
                "<GLITCHTECHNIQUEMAPS version='0.0.1'>\n<map id='a'>\n<map id='b'/>\n</map>\n</GLITCHTECHNIQUEMAPS>"));
            Assert.Contains("line '3'", e.Message);
        }
    
        [Fact]
        public void LightmapBakeIsRefusedByTheLicenceCheck()
        {
            Play(@"'Lighting': { '$type': 'Ixtarex.Engine.GameObject', 'LightmapComponent': { '$type': 'Ixtarex.Engine.LightmapComponent' } }",
                app => OnAppThread(app, world =>
            {
                var lightmap = world.Root.GetChildByName("Lighting").GetComponent<LightmapComponent>();
                // The baked file sits beside the level, named after the component.
                Assert.Equal(Path.Combine(dir, "Test." + lightmap.Name), lightmap.LightmapFilePath);
                var hash = lightmap.GetPrecomputeHash();
                var prebake = lightmap.GetPrebakeHash();
                lightmap.OutputPixelSize = 2;
                Assert.NotEqual(hash, lightmap.GetPrecomputeHash());
                Assert.Equal(prebake, lightmap.GetPrebakeHash());

                lightmap.Bake();
                Assert.Equal("Error", lightmap.Status);
                Assert.False(Directory.Exists(lightmap.GetCacheDirPath()));
                return 0;
            }), "");
        }
    
        [Fact]
        public void LightmapsOfTheMappingFileBesideTheLevelAreLoadedForItsMeshes()
        {
            // The "LMMI" mapping: the rock's part lit by lightmap 0, a mesh the level no longer
            // holds by lightmap 1.
            var baked = Path.Combine(dir, "Test.LightmapComponent");
            using (var writer = new BinaryWriter(File.Create(baked)))
            {
                writer.Write(FileUtils.FourCC("LMMI")); writer.Write(1); writer.Write(2);
                writer.Write("Rock/SphereMeshComponent"); writer.Write(1); writer.Write(1); writer.Write(0); writer.Write(0); writer.Write(117);
                writer.Write("Gone/Mesh"); writer.Write(1); writer.Write(1); writer.Write(1); writer.Write(0); writer.Write(4);
            }
            foreach (var map in new[] { "_0.tga", "_0.dirirr.tga", "_1.tga" })
                File.WriteAllText(baked + map, "");
            Play(@"'Lighting': { '$type': 'Ixtarex.Engine.GameObject', 'LightmapComponent': { '$type': 'Ixtarex.Engine.LightmapComponent' } },
                'Rock': { '$type': 'Ixtarex.Engine.GameObject', 'SphereMeshComponent': { '$type': 'Ixtarex.Engine.SphereMeshComponent' } }",
                app => OnAppThread(app, world =>
            {
                using (var irradiance = Texture.FromName(baked + "_0.tga"))
                    Assert.NotNull(irradiance);
                Assert.Null(Texture.FromName(baked + "_1.tga"));
                return 0;
            }), "");
        }

        [Fact]
        public void GridFieldTextOfTheLevelIsParsedWhenTheFieldIsCreated()
        {
            Play(@"'Grid': { '$type': 'Ixtarex.Engine.GameObject', 'GridOfInts': { '$type': 'Ixtarex.Tests.Engine.RenderingTests+GridOfInts',
                    'SerializationData': '[GridFieldRLE (0, 0, 1, 0) Int32[5*1,6*1]]' } }",
                app => OnAppThread(app, world =>
            {
                var grid = world.Root.GetChildByName("Grid").GetComponent<RenderingTests.GridOfInts>();
                Assert.Equal(6, grid.GetValueAt(new Vector2(6, 0)));
                return 0;
            }));
        }

        [Fact]
        public void CullingGridBucketsByFlooredCellsAndRebucketsOnResize()
        {
            var grid = new CullingGrid(10, o => new Vector2(o.Position.X, o.Position.Z));
            var west = new PvsManager.ObjectInfo { Position = new Vector3(-3, 0, 5) };
            var east = new PvsManager.ObjectInfo { Position = new Vector3(3, 0, 5) };
            grid.Add(west);
            grid.Add(east);
            Assert.Equal(new[] { west }, grid.GetValues(new Vector2(-9, 1)));
            Assert.Equal(new[] { east }, grid.GetValues(new Vector2(9, 1)));
            Assert.Null(grid.GetValues(new Vector2(-19, 1)));
            grid.CellSize = 20;
            Assert.Equal(new[] { west }, grid.GetValues(new Vector2(-19, 1)));
            Assert.Equal(new[] { east }, grid.GetValues(new Vector2(19, 1)));
        }
    
        struct FloorVertex
        {
            [VertexPosition] public Vector3 Position;
        }

        [Fact]
        public void VisibilityGraphIsGeneratedFromTheNavMeshAndRays()
        {
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject',
                    'PhysicsComponent': { '$type': 'Ixtarex.Engine.PhysicsComponent' },
                    'NavMeshComponent': { '$type': 'Ixtarex.Engine.NavMeshComponent' } },
                'Floor': { '$type': 'Ixtarex.Engine.GameObject', 'TagNavMeshComponent': { '$type': 'Ixtarex.Engine.TagNavMeshComponent' } },
                " + Body("Wall", "[0, 0, 0]", "Static", ", 'HalfExtents': [0.5, 5, 7]") + @",
                'Graph': { '$type': 'Ixtarex.Engine.GameObject', 'VisibilityGraphComponent': { '$type': 'Ixtarex.Engine.VisibilityGraphComponent' } }",
                app => OnAppThread(app, world =>
            {
                var part = world.Root.GetChildByName("Floor").AddComponent<MeshComponent>().AddPart<FloorVertex>(PrimitiveType.IndexedTriangleList, 4, 6, null);
                part.SetVertices(new[] { new Vector3(-6, 0, -6), new Vector3(6, 0, -6), new Vector3(-6, 0, 6), new Vector3(6, 0, 6) }.Select(v => new FloorVertex { Position = v }).ToArray());
                part.SetIndices(new[] { 0, 2, 1, 1, 2, 3 });
                var graph = world.Root.GetChildByName("Graph").GetComponent<VisibilityGraphComponent>();
                graph.Generate();

                // West of the wall, the spots seen are all on its west side.
                graph.VisibleBy(new Vector3(-6, 0, 0), out List<Vector3> seen);
                Assert.NotEmpty(seen);
                Assert.All(seen, p => Assert.True(p.X < 0, p.ToString()));
                return 0;
            }), "");
        }
    
        [Fact]
        public void BakedFileWrittenCompressedIsReadBackWithItsHeader()
        {
            var path = Path.Combine(dir, "Graph.baked");
            var baked = BakedData.Create(path);
            baked.Version = 8;
            baked.Hash = 1234;
            using (var file = baked.Write(true))
                file.WriteByte(42);

            var read = BakedData.Create(path);
            Assert.False(read.IsDirty(8, 1234));
            using (var file = read.Read())
                Assert.Equal(42, file.ReadByte());
        }

        [Fact]
        public void VisibilityGraphBakedFileIsLoadedAtTheNextStart()
        {
            // A wall 1.3 high: a crouching spot behind it is hidden, a standing one seen over it.
            var level = @"'Level Components': { '$type': 'Ixtarex.Engine.GameObject',
                    'PhysicsComponent': { '$type': 'Ixtarex.Engine.PhysicsComponent' },
                    'NavMeshComponent': { '$type': 'Ixtarex.Engine.NavMeshComponent' } },
                'Floor': { '$type': 'Ixtarex.Engine.GameObject', 'TagNavMeshComponent': { '$type': 'Ixtarex.Engine.TagNavMeshComponent' } },
                " + Body("Wall", "[0, -3.7, 0]", "Static", ", 'HalfExtents': [0.5, 5, 7]") + @",
                'Graph': { '$type': 'Ixtarex.Engine.GameObject', 'VisibilityGraphComponent': { '$type': 'Ixtarex.Engine.VisibilityGraphComponent' } }";
            Play(level, app => OnAppThread(app, world =>
            {
                var part = world.Root.GetChildByName("Floor").AddComponent<MeshComponent>().AddPart<FloorVertex>(PrimitiveType.IndexedTriangleList, 4, 6, null);
                part.SetVertices(new[] { new Vector3(-6, 0, -6), new Vector3(6, 0, -6), new Vector3(-6, 0, 6), new Vector3(6, 0, 6) }.Select(v => new FloorVertex { Position = v }).ToArray());
                part.SetIndices(new[] { 0, 2, 1, 1, 2, 3 });
                var baker = world.Root.GetChildByName("Graph").GetComponent<VisibilityGraphComponent>();
                baker.Bake();
                // Baking again starts from a new graph; the file below is the second bake's.
                baker.Bake();
                Assert.False(baker.IsDirty);
                return 0;
            }), "");

            // The next start has no floor to sample: the graph answers from its baked file.
            Play(level, app => OnAppThread(app, world =>
            {
                var graph = world.Root.GetChildByName("Graph").GetComponent<VisibilityGraphComponent>();
                // Its nav mesh is not the one it was baked from.
                Assert.True(graph.IsDirty);
                float crouch = VisibilityGraphComponent.HeightCrouch, stand = VisibilityGraphComponent.HeightStandUp;
                var hunters = new List<Vector3> { new Vector3(-6, stand, 0) };
                graph.VisibleBy(hunters[0], out List<Vector3> seen);
                Assert.Equal(seen.Distinct().Count(), seen.Count);
                Assert.Contains(new Vector3(3, stand, 0), seen);
                Assert.DoesNotContain(new Vector3(3, crouch, 0), seen);
                // The crouching spots behind the wall and on it are low covers; the hidden spot
                // nearest (6, 0, 0) is the one crouching just behind the wall.
                Assert.True(graph.FindLowCovers(hunters, out List<int> low));
                Assert.Equal(10, low.Count);
                Assert.All(low.Select(graph.PositionFromIndex), p => Assert.True(p.Y == crouch && p.X >= 0 && p.X <= 3, p.ToString()));
                var hidden = new List<Vector3>();
                Assert.True(graph.FindHiddenSpots(new Vector3(6, 0, 0), hunters, ref hidden, true));
                Assert.Equal(new Vector3(3, crouch, 0), hidden[0]);
                graph.VisibleSpotsAround_Cylinder(hunters[0], out List<Vector3> near, 3, 1);
                Assert.Equal(8, near.Count);
                return 0;
            }), "");
        }

        [Fact]
        public void LegacyMeshColliderIsPickedByALineOnItsMeshTriangles()
        {
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'PhysicsComponent': { '$type': 'Ixtarex.Engine.PhysicsComponent' } },
                'Ball': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, 5],
                    'SphereMeshComponent': { '$type': 'Ixtarex.Engine.SphereMeshComponent' },
                    'LegacyMeshColliderComponent': { '$type': 'Ixtarex.Engine.LegacyMeshColliderComponent' } }",
                app => OnAppThread(app, world =>
            {
                var collider = world.Root.GetChildByName("Ball").GetComponent<LegacyMeshColliderComponent>();
                var line = new Line3(new Vector3(0, 0.1f, 0), new Vector3(0, 0.1f, 20));
                var hit = world.CollideClosestWithLine(line);
                Assert.Same(collider, hit.Collider);
                // The sphere of radius 0.5 is entered on its near side, by one of its vertices.
                Assert.InRange(hit.CollisionPoint.Z, 4.5f, 4.52f);
                Assert.True(hit.CollisionNormal.Z < -0.9f, hit.CollisionNormal.ToString());
                Assert.Equal(0.5f, (hit.NearestVertex - new Vector3(0, 0, 5)).Length, 4);
                Assert.True((hit.NearestVertex - hit.CollisionPoint).Length < 0.1f, hit.NearestVertex.ToString());
                Assert.False(world.CollideAnyWithLine(line, CollisionMask.Editor));
                Assert.False(world.CollideAnyWithLine(new Line3(new Vector3(1, 0, 0), new Vector3(1, 0, 20))));
                return 0;
            }), "");
        }

        [Fact]
        public void StaticBatchingReadsItsGeoFileAndGivesEachBatchAMaterial()
        {
            // One batch scene node of two batches: the rock's part in batch 0, a mesh the level no
            // longer holds in batch 1. The stand-in's archive: a batch and a vertex count a segment.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(dir, "Test.StaticGeo"))))
            {
                writer.Write(3); writer.Write(0);
                writer.Write(1); writer.Write(""); writer.Write("models/rock.dae");
                writer.Write(1); writer.Write(1); writer.Write(0); writer.Write(2);
                writer.Write(2);
                writer.Write("Rock/SphereMeshComponent"); writer.Write(0); writer.Write(1); writer.Write(0); writer.Write(0);
                writer.Write("Gone/MeshComponent"); writer.Write(0); writer.Write(1); writer.Write(1); writer.Write(1);
            }
            File.WriteAllText(Path.Combine(dir, "Test.StaticGeo.Layer0"), "0 117\n1 4\n");
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'StaticBatchingComponent': { '$type': 'Ixtarex.Engine.StaticBatchingComponent' } },
                'Rock': { '$type': 'Ixtarex.Engine.GameObject', 'SphereMeshComponent': { '$type': 'Ixtarex.Engine.SphereMeshComponent' } }",
                app => OnAppThread(app, world =>
            {
                var rock = world.Root.GetChildByName("Rock").GetComponent<MeshComponent>();
                var batch = world.StaticBatchingComponent.GetBatchMaterials(rock).Single();
                Assert.Equal(1, world.StaticBatchingComponent.GetBatchSceneNodesCount());
                Assert.NotEqual(rock.Materials.First().Handle, batch.Handle);
                Assert.Equal(StaticBatchingComponent.ScaleOffsetIdentity, batch.GetParameter("TexCoord0ScaleOffset").GetVector4());
                return 0;
            }), "");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Android.Content;
using Android.OS;
using Ixtarex.Engine;
using XaLaunchANMP;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    // The program started with a view (no headless) on a level with a main camera, a dynamic
    // light, the light manager and a post-process; the tests read and add to its world between
    // frames.
    [Collection("engine start")]
    public class RenderingTests : IClassFixture<RenderingTests.Program>
    {
        public class Program : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "rendering-" + Guid.NewGuid().ToString("N"));
            public readonly GameApplication App;
            public readonly XamarinMainActivity Activity = new XamarinMainActivity { Intent = new Intent() };

            public Program()
            {
                Directory.CreateDirectory(Dir);
                var level = Path.Combine(Dir, "Scene.level");
                File.WriteAllText(level, @"{
                    '$type': 'Ixtarex.Engine.GameObject',
                    'Camera': {
                        '$type': 'Ixtarex.Engine.GameObject',
                        'LocalPosition': [0, 0, 10],
                        'CameraComponent': { '$type': 'Ixtarex.Engine.CameraComponent', 'Main': true, 'Near': 0.5, 'Far': 200 }
                    },
                    'Lamp': {
                        '$type': 'Ixtarex.Engine.GameObject',
                        'LocalPosition': [0, 3, 0],
                        'PointLightComponent': { '$type': 'Ixtarex.Engine.PointLightComponent', 'LightUsage': 'Dynamic', 'LightIntensity': 2 }
                    },
                    'Daylight': {
                        '$type': 'Ixtarex.Engine.GameObject',
                        'DirectionalLightComponent': { '$type': 'Ixtarex.Engine.DirectionalLightComponent', 'LightIntensity': 3 }
                    },
                    'Effects': {
                        '$type': 'Ixtarex.Engine.GameObject',
                        'LightManagerComponent': { '$type': 'Ixtarex.Engine.LightManagerComponent' },
                        'SaturationPostProcess': { '$type': 'Ixtarex.Engine.SaturationPostProcess', 'Saturation': 0.5 }
                    }
                }".Replace('\'', '"'));
                var before = GameApplication.Instance;
                Activity.Intent.PutExtra("phantomArgs", "level=" + level);
                Activity.OnCreate(new Bundle());
                Until(() => GameApplication.Instance != before && GameApplication.Instance.World != null);
                App = GameApplication.Instance;
                Until(() => Run(w => w.PlayMode == PlayMode.Playing && w.TotalFrames > 2));
            }

            public void Dispose()
            {
                MainLoop.Stop();
                App.GameApplicationThread.Join(TimeSpan.FromSeconds(20));
                Directory.Delete(Dir, true);
            }

            // Runs on the application thread, between frames.
            public T Run<T>(Func<World, T> read) => StartTests.OnAppThread(App, read);

            public void Frames(int count) => StartTests.Frames(App, count);

            public static void Until(Func<bool> condition) => StartTests.Until(condition);
        }

        readonly Program program;

        public RenderingTests(Program program)
        {
            this.program = program;
        }

        static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.True(Math.Abs(expected - actual) <= tolerance, string.Format("expected {0}, got {1}", expected, actual));
        }

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).Length <= tolerance, string.Format("expected {0}, got {1}", expected, actual));
        }

        [Fact]
        public void MainCameraProjectsThroughItsSettings()
        {
            program.Run(world =>
            {
                var camera = world.MainCamera;
                Assert.True(camera.Main);
                Assert.Equal(0.5f, camera.Near);
                Assert.Equal(200f, camera.Far);

                camera.FOVMode = CameraComponent.FOVModeType.Horizontal;
                camera.AspectRatio = 2;
                camera.FOV = Angle.FromDegrees(90);
                Near(53.1301f, camera.VerticalFov.Degrees);
                camera.FOVMode = CameraComponent.FOVModeType.Vertical;
                Near(126.8699f, camera.HorizontalFov.Degrees);

                // Looking down -Z from (0, 0, 10): the origin is the screen's centre, the engine's
                // right (-X) is right on screen, up is up.
                camera.FOV = Angle.FromDegrees(60);
                var size = new Vector2(1280, 720);
                var centre = camera.WorldToScreen(Vector3.Zero, size);
                Near(640, centre.X);
                Near(360, centre.Y);
                var upRight = camera.WorldToScreen(new Vector3(-1, 1, 0), size);
                Assert.True(upRight.X > 640 && upRight.Y < 360, upRight.ToString());
                var line = camera.ScreenToWorld(upRight, size);
                Near(0, (line.End - line.Start).Cross(new Vector3(-1, 1, 0) - line.Start).Length / (line.End - line.Start).Length);
                Near(new Vector3(0, 0, 9.5f), camera.ScreenToWorld(centre, size).Start);

                Assert.True(camera.IsInFrustum(Vector3.Zero));
                Assert.False(camera.IsInFrustum(new Vector3(0, 0, 20)));
                Assert.True(camera.IsInFrustumCone(Vector3.Zero));
                Assert.False(camera.IsInFrustumCone(new Vector3(0, 0, -300)));

                // Turned toward a point, the point is on the centre.
                camera.LookAt(new Vector3(5, 0, 0), Vector3.Up);
                Near(640, camera.WorldToScreen(new Vector3(5, 0, 0), size).X);
                camera.Orbit(Vector3.Zero, Angle.FromDegrees(90), Angle.FromDegrees(0), Angle.FromDegrees(80));
                Near(new Vector3(-10, 0, 0), camera.GameObject.WorldPosition);
                camera.Move(0, 0, 1);
                camera.GameObject.LocalPosition = new Vector3(0, 0, 10);
                camera.GameObject.LocalRotation = Quaternion.Identity;
                return 0;
            });
        }

        [Fact]
        public void LookAtAndScreenSpaceComponentsTurnTheirObjectsTowardTheCamera()
        {
            program.Run(world =>
            {
                var lookAt = world.Root.AddGameObject(name: "Watcher", position: new Vector3(0, -2, 0)).AddComponent<LookAtComponent>();
                lookAt.TargetGameObject = world.Root.GetChildByName("Camera");
                world.Root.AddGameObject(name: "Label", position: new Vector3(-1, 0, 0)).AddComponent<ScreenSpaceComponent>().Orientation = Angle.FromDegrees(90);
                return 0;
            });
            program.Frames(2);
            program.Run(world =>
            {
                var watcher = world.Root.GetChildByName("Watcher");
                Near(new Vector3(0, 2, 10).GetNormalized(), watcher.Front);
                // Facing the camera (unturned) and rolled a quarter turn about its front.
                var label = world.Root.GetChildByName("Label");
                Near(Vector3.Front, label.Front);
                Near(Quaternion.FromAngleAxis(Angle.FromDegrees(90), Vector3.Front) * Vector3.Up, label.Up);
                watcher.Destroy();
                label.Destroy();
                return 0;
            });
        }

        // The stand-in's game object handle points at its scene node, so a component's own node
        // reads back through it.
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void GameObject_GetWorldRotation_private(ref IntPtr node, out Quaternion rotation);

        [Fact]
        public void BillboardsTurnAgainstTheCameraFreelyOrUprightOnly()
        {
            program.Run(world =>
            {
                world.Root.AddGameObject(name: "Free", position: new Vector3(3, 0, 0)).AddComponent<BillboardComponent>();
                world.Root.AddGameObject(name: "Upright", position: new Vector3(-3, 0, 0)).AddComponent<BillboardComponent>().Type = BillboardComponent.TypeEnum.UpOnly;
                world.MainCamera.LookAt(new Vector3(0, -5, 0), Vector3.Up);
                return 0;
            });
            program.Frames(3);
            program.Run(world =>
            {
                Func<string, Quaternion> turn = name =>
                {
                    var node = world.Root.GetChildByName(name).GetComponent<BillboardComponent>().SceneNode;
                    GameObject_GetWorldRotation_private(ref node, out Quaternion rotation);
                    return rotation;
                };
                // The billboard's front points back along the camera's front, its up along the
                // camera's up; upright, along the world's up with its front level.
                var camera = world.MainCamera.GameObject;
                Near(-camera.Front, turn("Free") * Vector3.Front);
                Near(camera.Up, turn("Free") * Vector3.Up);
                Near(new Vector3(0, 0, 1), turn("Upright") * Vector3.Front);
                Near(Vector3.Up, turn("Upright") * Vector3.Up);
                camera.LocalRotation = Quaternion.Identity;
                world.Root.GetChildByName("Free").Destroy();
                world.Root.GetChildByName("Upright").Destroy();
                return 0;
            });
        }

        struct ColoredVertex
        {
            [VertexPosition] public Vector3 Position;
            [VertexColor(0)] public Color32 Color;
        }

        [Fact]
        public void MeshPartsGiveBackTheirVerticesTrianglesAndMaterials()
        {
            program.Run(world =>
            {
                var mesh = world.Root.AddGameObject(name: "Quad").AddComponent<MeshComponent>();
                var material = Material.FromFile("Quad.bdae");
                var part = mesh.AddPart<ColoredVertex>(PrimitiveType.IndexedTriangleList, 4, 6, material);
                part.SetVertices(new[]
                {
                    new ColoredVertex { Position = new Vector3(0, 0, 0), Color = Color32.Red },
                    new ColoredVertex { Position = new Vector3(1, 0, 0), Color = Color32.Green },
                    new ColoredVertex { Position = new Vector3(0, 1, 0), Color = Color32.Red },
                    new ColoredVertex { Position = new Vector3(1, 1, 0), Color = Color32.Green },
                });
                part.SetIndices(new[] { 0, 1, 2, 2, 1, 3 });
                Assert.Equal(2, part.PrimitiveCount);
                Assert.Equal(new Vector3(1, 1, 0), mesh.GetAllVertexPositions()[3]);
                Assert.Equal(Color32.Green, mesh.GetAllVertexColors()[1]);
                Assert.Equal(new[] { 0, 1, 2, 2, 1, 3 }, mesh.GetAllTriangleIndices());
                Assert.Equal(new Vector3(1, 1, 0), mesh.GetAllTriangles()[5]);
                Assert.Equal(material.Handle, mesh.Materials.Single().Handle);

                // One notice per material replaced; a name no material has changes nothing.
                var notices = 0;
                mesh.OnMaterialsChanged += (s, e) => notices++;
                var other = Material.FromFile("Other.bdae");
                mesh.OverrideMaterial("Quad.bdae", other, true);
                Assert.Equal(1, notices);
                Assert.Equal(other.Handle, mesh.Materials.Single().Handle);
                mesh.OverrideMaterial("Missing.bdae", material, false);
                Assert.Equal(1, notices);

                // A part's material can be cleared.
                part.Material = null;
                Assert.Null(part.Material);
                Assert.Equal(2, notices);
                mesh.GameObject.Destroy();
                return 0;
            });
        }

        [Fact]
        public void TexturesKeepTheirPixelsThroughTheRawFormat()
        {
            var file = Path.Combine(program.Dir, "Height.16f");
            program.Run(world =>
            {
                var texture = Texture2D.FromGenerator(3, 2, (x, y) => new Color(x, y, 0.5f, 1), PixelFormat.RGBA16F);
                texture.Save(file);
                var loaded = (Texture2D)Texture.FromFile(file);
                Assert.Equal(3, loaded.Width);
                Assert.Equal(PixelFormat.RGBA16F, loaded.Format);
                byte[] saved = new byte[texture.Levels[0].SizeInBytes], read = new byte[loaded.Levels[0].SizeInBytes];
                texture.Levels[0].GetPixels(saved);
                loaded.Levels[0].GetPixels(read);
                Assert.Equal(saved, read);
                Assert.Throws<FileNotFoundException>(() => Texture.FromFile(Path.Combine(program.Dir, "Missing.16f")));
                texture.Dispose();
                loaded.Dispose();
                return 0;
            });
        }

        [Fact]
        public void TextureLoopStepsThroughItsNumberedFramesWithAFactorWithinTheFrame()
        {
            program.Run(world =>
            {
                for (int i = 0; i < 2; i++)
                    using (var frame = Texture2D.FromGenerator(1, 1, (x, y) => Color.White, PixelFormat.RGBA16F))
                        frame.Save(Path.Combine(program.Dir, string.Format("fx_{0:D2}.16f", i)));
                var quad = world.Root.AddGameObject(name: "Loop");
                quad.AddComponent<MeshComponent>().AddPart<ColoredVertex>(PrimitiveType.TriangleList, 3, 0, Material.FromFile("Loop.bdae"));
                var loop = quad.AddComponent<TextureLoopComponent>();
                loop.FactorParameterName = "factor";
                loop.Length = Time.FromSeconds(100);
                loop.TextureFileName = Path.Combine(program.Dir, "fx_00.16f");
                return 0;
            });
            program.Frames(3);
            program.Run(world =>
            {
                var quad = world.Root.GetChildByName("Loop");
                var factor = quad.GetComponent<MeshComponent>().Materials.Single().GetParameter("factor").GetVector4().X;
                Assert.True(factor > 0 && factor < 1, factor.ToString());
                // With no length (the default) the loop holds its first frame.
                quad.GetComponent<TextureLoopComponent>().Length = Time.Zero;
                return 0;
            });
            program.Frames(3);
            program.Run(world =>
            {
                var quad = world.Root.GetChildByName("Loop");
                Assert.Equal(0f, quad.GetComponent<MeshComponent>().Materials.Single().GetParameter("factor").GetVector4().X);
                quad.Destroy();
                return 0;
            });
        }

        // A post-process of the test that notes each pass it is run for.
        public class RecordingPostProcess : Component, IPostProcess
        {
            public static readonly List<Tuple<string, RenderTarget, RenderTarget, int>> Passes = new List<Tuple<string, RenderTarget, RenderTarget, int>>();
            public string Layer = "";
            public int Count = 1;

            public void PostProcess(RenderTarget source, RenderTarget target, RenderInfo renderInfo, int pass)
            {
                lock (Passes)
                    Passes.Add(Tuple.Create(Layer, source, target, pass));
            }

            public bool PostProcessEnabled => true;
            public string RenderLayer => Layer;
            public int PostProcessPassCount => Count;
        }

        [Fact]
        public void PostProcessesRunInLayerOrderThroughTheRingOfTargetsToTheScreen()
        {
            program.Run(world =>
            {
                // The level's saturation pass is off (at 1) for this test.
                world.Root.GetChildByName("Effects").GetComponent<SaturationPostProcess>().Saturation = 1;
                var effects = world.Root.AddGameObject(name: "Chain");
                effects.AddComponent<RecordingPostProcess>().Count = 2;
                effects.AddComponent<RecordingPostProcess>().Layer = "Default";
                return 0;
            });
            Func<List<Tuple<string, RenderTarget, RenderTarget, int>>> lastFrame = () =>
            {
                program.Frames(3);
                return program.Run(world =>
                {
                    lock (RecordingPostProcess.Passes)
                    {
                        var frame = RecordingPostProcess.Passes.Skip(RecordingPostProcess.Passes.Count - 3).ToList();
                        RecordingPostProcess.Passes.Clear();
                        return frame;
                    }
                });
            };
            var passes = lastFrame();
            Assert.Equal(new[] { "Default", "", "" }, passes.Select(p => p.Item1));
            Assert.Equal(new[] { 0, 0, 1 }, passes.Select(p => p.Item4));
            // Each pass reads what the one before wrote, the ring's two targets in turn.
            Assert.NotSame(passes[0].Item2, passes[0].Item3);
            Assert.Same(passes[0].Item3, passes[1].Item2);
            Assert.Same(passes[0].Item2, passes[1].Item3);
            Assert.Same(passes[1].Item3, passes[2].Item2);
            Assert.Same(RenderTarget.ScreenRenderTarget, passes[2].Item3);
            Assert.Equal(1280, passes[0].Item2.Width);

            // The ring follows the render target scale.
            PostProcessManager.RenderTargetSizeScale = 0.5f;
            try
            {
                passes = lastFrame();
                Assert.Equal(new[] { 640, 640 }, new[] { passes[0].Item2.Width, passes[0].Item3.Width });
                Assert.Equal(360, passes[0].Item2.Height);

                // And the view, when the host's surface changes size.
                PostProcessManager.RenderTargetSizeScale = 1;
                program.Activity.OnSurfaceChanged(1920, 1080);
                passes = lastFrame();
                Assert.Equal(new[] { 1920, 1080 }, new[] { passes[0].Item2.Width, passes[0].Item3.Height });
            }
            finally
            {
                PostProcessManager.RenderTargetSizeScale = 1;
                program.Activity.OnSurfaceChanged(1280, 720);
                program.Run(world =>
                {
                    world.Root.GetChildByName("Chain").Destroy();
                    world.Root.GetChildByName("Effects").GetComponent<SaturationPostProcess>().Saturation = 0.5f;
                    return 0;
                });
            }
        }

        // A component's own material; the material stand-in keeps the parameters set on it.
        static Material MaterialOf(object component, string field)
        {
            return (Material)component.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(component);
        }

        [Fact]
        public void ToneMapTakesItsBloomExposureAndColourCorrection()
        {
            var toneMap = program.Run(world =>
            {
                var lens = world.Root.AddGameObject(name: "Lens");
                lens.AddComponent<BloomComponent>().Intensity = 0.25f;
                lens.AddComponent<ExposureComponent>().Compensation = 1;
                var component = lens.AddComponent<ToneMap>();
                component.ColorCorrectBlackPoint = new Vector3(0.25f, 0.5f, 0);
                ToneMap.BasicExposure = true;
                ToneMap.BasicExposureValue = 3;
                return component;
            });
            try
            {
                program.Frames(3);
                program.Run(world =>
                {
                    var material = MaterialOf(toneMap, "tonemapMaterial");
                    Assert.Equal("Hable", material.CurrentTechnique);
                    Assert.True(material.TechniqueModifiers["BasicExposure"].Enabled);
                    Assert.Equal(3f, material.GetParameter("basicExposureValue").GetVector4().X);
                    // One blur texture for each of the bloom's five levels.
                    Assert.False(material.TechniqueModifiers["NoBloom"].Enabled);
                    Assert.Equal(0.25f, material.GetParameter("bloomIntensity").GetVector4().X);
                    Assert.True(material.GetParameter("blur4").IsValid);
                    Assert.False(material.GetParameter("blur5").IsValid);
                    Assert.Equal(new Vector4(0.75f, 0.5f, 1, 0), material.GetParameter("colorCorrectScale").GetVector4());
                    ToneMap.BasicExposure = false;
                    toneMap.BloomComponent.Enabled = false;
                    return 0;
                });
                program.Frames(3);
                program.Run(world =>
                {
                    // The exposure pass's values go to the global parameters instead.
                    var material = MaterialOf(toneMap, "tonemapMaterial");
                    Assert.False(material.TechniqueModifiers["BasicExposure"].Enabled);
                    Assert.Equal(2f, Material.GetGlobalParameter("exposureCompensation").GetVector4().X);
                    Assert.True(Material.GetGlobalParameter("exposureTexture").IsValid);
                    Assert.True(material.TechniqueModifiers["NoBloom"].Enabled);
                    Assert.Equal(0f, material.GetParameter("dirtLensIntensity").GetVector4().X);
                    return 0;
                });
            }
            finally
            {
                ToneMap.BasicExposure = false;
                program.Run(world => { world.Root.GetChildByName("Lens").Destroy(); return 0; });
            }
        }

        [Fact]
        public void PostProcessesAndFogSetTheirMaterialsParameters()
        {
            var file = Path.Combine(program.Dir, "Grade.16f");
            var passes = program.Run(world =>
            {
                using (var texture = Texture2D.FromGenerator(4, 4, (x, y) => new Color(x / 4f, y / 4f, 0, 1), PixelFormat.RGBA16F))
                    texture.Save(file);
                var grade = world.Root.AddGameObject(name: "Grade");
                // A colour table without a texture is left out; the one with a texture is used as it is.
                grade.AddComponent<ColorTableComponent>();
                var table = grade.AddComponent<ColorTableComponent>();
                table.TextureFileName = file;
                var blend = grade.AddComponent<BlendPostProcess>();
                blend.Texture = table.Texture;
                var fog = grade.AddComponent<FogComponent>();
                fog.NearDistance = 10;
                fog.Intensity = 0.5f;
                return new Component[] {
                    grade.AddComponent<ColorTablePostProcessComponent>(), blend, grade.AddComponent<IronSightDOFPostProcess>(),
                    world.Root.GetChildByName("Effects").GetComponent<SaturationPostProcess>() };
            });
            program.Frames(3);
            program.Run(world =>
            {
                var colorTable = MaterialOf(passes[0], "colorTableMaterial");
                Assert.Equal(1f, colorTable.GetParameter("amount").GetVector4().X);
                Assert.True(colorTable.GetParameter("texture1").IsValid);
                var blend = MaterialOf(passes[1], "material");
                Assert.Equal("Premultiplied", blend.CurrentTechnique);
                Assert.True(blend.GetParameter("texture1").IsValid);
                var dof = MaterialOf(passes[2], "material");
                Assert.Equal(new[] { 1f, 0.5f }, new[] { dof.GetParameter("Intensity").GetVector4().X, dof.GetParameter("MaxDistance").GetVector4().X });
                Assert.Equal(0.5f, MaterialOf(passes[3], "material").GetParameter("saturation").GetVector4().X);

                Assert.Equal(10f, Material.GetGlobalParameter("fogNearDistance").GetVector4().X);
                Assert.Equal(0.5f, Material.GetGlobalParameter("fogIntensity").GetVector4().X);
                Assert.True(Material.GetGlobalParameter("gameTime").GetVector4().X > 0);
                Assert.True(Material.GetGlobalParameter("divergingMapTexture").IsValid);
                world.Root.GetChildByName("Grade").Destroy();
                return 0;
            });
        }

        [Fact]
        public void OpacityRayCastFadesItsObjectInWhileSeenAndOutBehindACollider()
        {
            Func<OpacityRayCastComponent, float> opacity = fader => program.Run(w =>
                fader.GameObject.GetComponent<MeshComponent>().Materials.Single().GetParameter("Opacity").GetVector4().X);
            var ghost = program.Run(world =>
            {
                OpacityRayCastComponent first = null;
                foreach (var x in new[] { 0f, 2f })
                {
                    var o = world.Root.AddGameObject(name: "Ghost" + x, position: new Vector3(x, 0, 0));
                    o.AddComponent<MeshComponent>().AddPart<ColoredVertex>(PrimitiveType.TriangleList, 3, 0, Material.FromFile("Ghost.bdae"));
                    var fader = o.AddComponent<OpacityRayCastComponent>();
                    fader.TransitionSpeed = 1;
                    first = first ?? fader;
                }
                return first;
            });
            program.Frames(2);
            program.Run(world =>
            {
                // Each step is the frame's time × speed × the faders started (two) / 8.
                var material = ghost.GameObject.GetComponent<MeshComponent>().Materials.Single();
                Assert.False(material.DepthTestEnabled);
                var before = material.GetParameter("Opacity").GetVector4().X;
                ghost.setOpacity(world.MainCamera);
                Assert.True(world.DeltaTime.Seconds > 0);
                Near(world.DeltaTime.Seconds * 2 / 8, material.GetParameter("Opacity").GetVector4().X - before, 1e-6f);
                ghost.TransitionSpeed = 100;
                return 0;
            });
            Program.Until(() => opacity(ghost) == 1);
            program.Run(world =>
            {
                var wall = world.Root.AddGameObject(name: "Wall", position: new Vector3(0, 0, 5));
                wall.AddComponent<SphereMeshComponent>();
                return wall.AddComponent<LegacyMeshColliderComponent>();
            });
            Program.Until(() => opacity(ghost) == 0);
            program.Run(world =>
            {
                foreach (var name in new[] { "Wall", "Ghost0", "Ghost2" })
                    world.Root.GetChildByName(name).Destroy();
                return 0;
            });
        }

        // A deferred renderer of the test; its layer is not drawn, so its compositor is not asked for.
        public class DeferredRenderer : Component, IDeferredRenderer
        {
            public PixelFormat[] Formats => new[] { PixelFormat.RGBA8 };
            public IPostProcess Compositor => null;
        }

        [Fact]
        public void DeferredRenderingWithoutPostProcessesResolvesThroughOnePassThrough()
        {
            // The pass-through's material listens for its file's changes.
            var field = typeof(GameApplication).GetField("DataChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int> listeners = () => program.Run(w => ((Delegate)field.GetValue(program.App)).GetInvocationList().Length);
            var before = listeners();
            program.Run(world =>
            {
                world.Root.GetChildByName("Effects").GetComponent<SaturationPostProcess>().Saturation = 1;
                return world.Root.AddGameObject(name: "Deferred").AddComponent<DeferredRenderer>();
            });
            try
            {
                Program.Until(() => listeners() == before + 1);
                program.Frames(9);
                Assert.Equal(before + 1, listeners());
            }
            finally
            {
                program.Run(world =>
                {
                    world.Root.GetChildByName("Deferred").Destroy();
                    world.Root.GetChildByName("Effects").GetComponent<SaturationPostProcess>().Saturation = 0.5f;
                    return 0;
                });
            }
        }

        [Fact]
        public void LightManagerWritesTheSelectedLightToTheGlobalParameters()
        {
            program.Frames(2);
            // The level's regular directional light is placed but not selected.
            Assert.Equal(3f, program.Run(world => world.Root.GetChildByName("Daylight").GetComponent<DirectionalLightComponent>().LightIntensity));
            Assert.Equal(new Vector4(0, 3, 0, 0), Material.GetGlobalParameter("light1Position").GetVector4());
            Assert.Equal(2f, Material.GetGlobalParameter("light1Intensity").GetVector4().X);
            Assert.Equal(1f, Material.GetGlobalParameter("light1Enable").GetVector4().X);

            // A light with priority wins over a brighter one without.
            program.Run(world =>
            {
                var far = world.Root.AddGameObject(name: "Far", position: new Vector3(0, 0, -50)).AddComponent<PointLightComponent>();
                far.LightUsage = LightComponent.Usage.Dynamic;
                far.HasPriority = true;
                far.LightIntensity = 0.5f;
                var dominant = world.Root.AddGameObject(name: "Sun").AddComponent<DominantDirectionalLightComponent>();
                Assert.Equal(LightComponent.Usage.Static, ((LightComponent)dominant).LightUsage);
                return 0;
            });
            program.Frames(2);
            Assert.Equal(new Vector4(0, 0, -50, 0), Material.GetGlobalParameter("light1Position").GetVector4());
            program.Run(world =>
            {
                world.Root.GetChildByName("Far").Destroy();
                world.Root.GetChildByName("Sun").Destroy();
                return 0;
            });
        }

        [Fact]
        public void TechniqueMapManagerMergesTheMapsOfItsComponentsAndSelectsOneByName()
        {
            var low = Path.Combine(program.Dir, "Low.xml");
            var high = Path.Combine(program.Dir, "High.xml");
            var bad = Path.Combine(program.Dir, "Bad.xml");
            File.WriteAllText(low, "<GLITCHTECHNIQUEMAPS version='0.0.1'><map id='Low'><rule from='Lit' to='Unlit'/></map></GLITCHTECHNIQUEMAPS>");
            File.WriteAllText(high, "<GLITCHTECHNIQUEMAPS version='0.0.1'><map id='High'><group ref='2'><rule to='Lit'/></group></map></GLITCHTECHNIQUEMAPS>");
            File.WriteAllText(bad, "<GLITCHTECHNIQUEMAPS version='0.0.1'>\n<map id='Low'/>\n<rule to='Lit'/>\n</GLITCHTECHNIQUEMAPS>");
            program.Run(world =>
            {
                var maps = world.Root.AddGameObject(name: "Maps");
                var manager = maps.AddComponent<TechniqueMapManagerComponent>();
                maps.AddComponent<TechniqueMapComponent>().FileName = low;
                maps.AddComponent<TechniqueMapComponent>().FileName = high;
                Assert.Equal(new[] { "High", "Low" }, manager.CurrentChoices.Keys.OrderBy(k => k));
                Assert.Null(manager.Current);
                manager.Current = "High";
                Assert.Equal("High", manager.Current);
                Assert.Equal(2, TechniqueMapModule.FromString(manager.Module.ToString()).Maps["High"].Rules.Single().Group);

                var error = Assert.Throws<GraphicsException>(() => TechniqueMapModule.FromFile(bad));
                Assert.Contains("line '3'", error.Message);
                maps.Destroy();
                return 0;
            });
        }

        [Fact]
        public void TechniqueMapManagerFollowsTheMapsThatCameBeforeIt()
        {
            var day = Path.Combine(program.Dir, "Day.xml");
            var night = Path.Combine(program.Dir, "Night.xml");
            File.WriteAllText(day, "<GLITCHTECHNIQUEMAPS version='0.0.1'><map id='Day'><rule from='Lit' to='Unlit'/></map></GLITCHTECHNIQUEMAPS>");
            File.WriteAllText(night, "<GLITCHTECHNIQUEMAPS version='0.0.1'><map id='Night'><rule from='Lit' to='Unlit'/></map></GLITCHTECHNIQUEMAPS>");
            program.Run(world =>
            {
                var maps = world.Root.AddGameObject(name: "Maps");
                var map = maps.AddComponent<TechniqueMapComponent>();
                map.FileName = day;
                var manager = maps.AddComponent<TechniqueMapManagerComponent>();
                Assert.Equal(new[] { "Day" }, manager.CurrentChoices.Keys);
                // A map that was there first still tells the manager of a new file, and of none.
                map.FileName = night;
                Assert.Equal(new[] { "Night" }, manager.CurrentChoices.Keys);
                map.FileName = "";
                Assert.Empty(manager.CurrentChoices);
                maps.Destroy();
                return 0;
            });
        }

        // Notes the views it is rendered in.
        public class RenderRecorder : Component
        {
            public readonly List<IntPtr> Views = new List<IntPtr>();

            public override void OnRender(RenderInfo renderInfo)
            {
                Views.Add(renderInfo.ViewId);
            }
        }

        [Fact]
        public void RenderTargetComponentRendersItsCameraIntoItsNamedTexture()
        {
            var recorder = program.Run(world =>
            {
                var mirror = world.Root.AddGameObject(name: "Mirror");
                mirror.AddComponent<CameraComponent>();
                var target = mirror.AddComponent<RenderTargetComponent>();
                target.Width = 64;
                target.Height = 32;
                target.OutputTextureName = "MirrorView";
                return mirror.AddComponent<RenderRecorder>();
            });
            program.Frames(2);
            program.Run(world =>
            {
                Assert.Contains(IntPtr.Zero, recorder.Views);
                Assert.Contains(recorder.Views, v => v != IntPtr.Zero);
                using (var texture = Texture.FromName("MirrorView"))
                    Assert.Equal(new[] { 64, 32 }, new[] { texture.Width, texture.Height });
                world.Root.GetChildByName("Mirror").Destroy();
                Assert.Null(Texture.FromName("MirrorView"));
                return 0;
            });
        }

        [Fact]
        public void IBLManagerWeightsTheProbesAroundTheCameraWithTheGlobalOne()
        {
            Func<Vector4> normalization = () =>
            {
                program.Frames(2);
                return Material.GetGlobalParameter("envMapNormFactor").GetVector4();
            };
            program.Run(world =>
            {
                // The manager is a level component; the world finds it there.
                world.LevelComponents.AddComponent<IBLManagerComponent>();
                world.Root.AddGameObject(name: "Probes").AddComponent<IBLGlobalProbeComponent>().EnvMapAverageColor = new Color(0.5f, 0.25f, 1, 1);
                var near = world.Root.AddGameObject(name: "Near", position: new Vector3(0, 0, -4)).AddComponent<IBLReflectionProbeComponent>();
                near.TransitionLength = 4;
                return 0;
            });
            try
            {
                // Out of the probe's reach (14 from the camera) only the global probe's colour counts.
                Assert.Equal(new Vector4(2, 4, 1, 0), normalization());
                // 2 out of 4 past the probe: the probe and the global one weigh half each.
                program.Run(world => world.Root.GetChildByName("Near").LocalPosition = new Vector3(0, 0, 8));
                var factor = normalization();
                Near(1 / 0.75f, factor.X);
                Near(1 / 0.625f, factor.Y);
                Near(1, factor.Z);

                // Two probes on the camera with no transition hold it fully, influence 1 each; the
                // blend's weights stay numbers.
                program.Run(world =>
                {
                    foreach (var name in new[] { "Inner0", "Inner1" })
                        world.Root.GetChildByName("Probes").AddGameObject(name: name, position: new Vector3(0, 0, 10)).AddComponent<IBLReflectionProbeComponent>();
                    return 0;
                });
                factor = normalization();
                Assert.False(float.IsNaN(factor.X) || float.IsNaN(factor.Y) || float.IsNaN(factor.Z));
            }
            finally
            {
                program.Run(world =>
                {
                    world.Root.GetChildByName("Near").Destroy();
                    world.Root.GetChildByName("Probes").Destroy();
                    world.LevelComponents.RemoveComponent<IBLManagerComponent>();
                    return 0;
                });
            }
        }

        [Fact]
        public void IrradianceManagerHandsMeshMaterialsTheModulesIrradianceAtTheirPosition()
        {
            // Two baked points with band 0 of 1 and 3 in every channel; the mesh halfway between.
            var module = Path.Combine(program.Dir, "Level.irr");
            using (var writer = new BinaryWriter(File.Create(module)))
            {
                writer.Write(2);
                foreach (var z in new[] { 0f, 20f })
                {
                    writer.Write(0f); writer.Write(0f); writer.Write(z);
                    for (int i = 0; i < 27; i++)
                        writer.Write(i < 3 ? 1 + z / 10 : 0f);
                }
            }
            program.Run(world =>
            {
                world.LevelComponents.AddComponent<IrradianceManagerComponent>().ModuleFileName = module;
                var material = Material.FromFile("Lit.bdae");
                material.GetParameter("cAr").SetValue(new Vector4(0, 0, 0, 0));
                world.Root.AddGameObject(name: "Lit", position: new Vector3(0, 0, 10)).AddComponent<MeshComponent>()
                    .AddPart<ColoredVertex>(PrimitiveType.TriangleList, 3, 0, material);
                return 0;
            });
            program.Frames(2);
            program.Run(world =>
            {
                var material = world.Root.GetChildByName("Lit").GetComponent<MeshComponent>().Materials.Single();
                Near(0.282095f * 2, material.GetParameter("cAr").GetVector4().W);
                Near(0.282095f * 2, material.GetParameter("cAb").GetVector4().W);
                world.Root.GetChildByName("Lit").Destroy();
                world.LevelComponents.RemoveComponent<IrradianceManagerComponent>();
                return 0;
            });
        }

        public class GridOfInts : GridFieldComponent<int>
        {
        }

        [Fact]
        public void GridFieldReadsAndWritesItsRunLengthText()
        {
            program.Run(world =>
            {
                var grid = world.Root.AddGameObject(name: "Grid").AddComponent<GridOfInts>();
                var text = "[GridFieldRLE (0, -1, 2, 0) Int32[7*2,0*3,4*1]]";
                grid.SerializationData = text;
                Assert.Equal(7, grid.GetValueAt(new Vector2(6, -1)));
                Assert.Equal(4, grid.GetValueAt(new Vector2(14, 4)));
                Assert.Equal(text, grid.SerializationData);
                grid.GameObject.Destroy();
                return 0;
            });
        }
    }
}

/*
 * Loads one or more .bdae animation files onto the owning GameObject and keeps the native
 * animator's clip, time, loop and speed settings in step with the managed properties. OnCreate
 * defers Load to the world context; Load makes the object a collada root if needed, resets node
 * ids, binds either a single file or a baked package of several, and on success reapplies every
 * setting through Initialize. Bake writes that package as COLLADA XML whose animation and clip
 * entries are linked by a hash of each filename. During cinematic playback the own time scale is
 * frozen and time is driven through TimeMS.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Ixtarex.Aspects;
using Ixtarex.Sequences;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component ("Animation/Animation Binder", false)]
    public partial class AnimationBinderComponent : BaseAnimatorComponent, IAnimator, IBakeable, ICinematicPlayable, IFastAccess
    {
        /// <summary>
        /// Source .bdae paths; exactly one entry is bound directly by Load, two or more go through
        /// the baked package.
        /// </summary>
        private List<string> filenames = new List<string>();
        /// <summary>
        /// Set only after the first deferred Load from OnCreate; until then, assigning Filenames
        /// does not reload.
        /// </summary>
        private bool isCreated;
        /// <summary>
        /// Managed copy of the loop flag, which Initialize reapplies to native code.
        /// </summary>
        bool loop;
        bool useBaseFileName;
        /// <summary>
        /// Reused by CurrentClip_Values, which clears and refills it on every read.
        /// </summary>
        Dictionary<string, int> currentClip_Values = new Dictionary<string, int>();
        
        /// <summary>
        /// A newline plus the indentation of the {0} and {1} lines in Bake's template, so the
        /// second and later entries line up with the first.
        /// </summary>
        private const string Indent1 = "\n                    ";
        private const string Indent2 = "\n                            ";

        public AnimationCullerComponent animCullerComp;

        #region Interface

        /// <summary>
        /// Fixed seed 1, so the sequence of random start offsets repeats across runs given the same
        /// order of OnStart calls.
        /// </summary>
        static Random random = new Random(1);

        
        /// <summary>
        /// The hash is cast to int, so it can be negative and the resulting name then starts with
        /// '-'.
        /// </summary>
        private string BakedDataPath { 
            get { 
                // Path separators are mapped to dots before hashing, so "a/b" and "a.b" yield the
                // same key; the hash is the same in every process.
                return this.GetBakedDataPath(((int)HashSum.ComputeHash(Path.Replace('/', '.').Replace(':', '.'))).ToString()); 
            }
        }

        private string AnimationPackageFilename
        {
            get
            {
                // Backslashes become forward slashes and '#' becomes '-'; Load reads this path and
                // Bake derives its .dae output from it.
                return GameApplication.GetAbsolutePath(BakedDataPath + ".bdae")
                    .Replace('\\', '/')
                    .Replace('#','-');
            }
        }

        private string Filename
        {
            get
            {
                // Null for zero or for several entries, which sends Load to the package branch or
                // to nothing at all.
                return Filenames.Count == 1 ? Filenames[0] : null;
            }
        }

        [FileName("Bdae animation", "*.bdae")]
        public List<string> Filenames
        {
            get
            {
                return filenames;
            }
            set
            {
                filenames = value;
                // Reloads only after creation and only when every entry is non-blank, so a list
                // holding an empty slot is stored without a reload.
                if (isCreated &&
                    !filenames.Where(x => string.IsNullOrWhiteSpace(x)).Any())
                {
                    Load();
                }
            }
        }

        [Browsable(false)]
        public bool GenerateUniqueID
        {
            get;
            set;
        }

        public bool RandomizeTimeOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Choice draws its options from CurrentClip_Values, the name-to-index map of the loaded
        /// clips.
        /// </summary>
        [AnimationClip]
        [Choice("CurrentClip_Values")]
        public int CurrentClip
        {
            get {
                return CurrentClip_private; 
            }
            set
            {
                CurrentClip_private = value;
            }
        }
        [Browsable(false)]
        [TemplateIgnore(true)]
        public Dictionary<string, int> CurrentClip_Values
        {
            get
            {
                // Each read rebuilds the map from native clip names and returns the same instance;
                // two clips with one name make Dictionary.Add throw ArgumentException.
                currentClip_Values.Clear();
                for (int i = 0; i < ClipCount; i++)
                {
                    currentClip_Values.Add(GetClipName(i), i);
                }
                return currentClip_Values;
            }
        }
        
        [TemplateIgnore(true)]
        public string CurrentClipName
        {
            get
            {
                return GetClipName(CurrentClip_private);
            }
            set
            {
                // making sure the name exists
                int clipIndex = GetClipIndex(value);
                // An unmatched or out-of-range index leaves the current clip unchanged instead of
                // passing a bad index to native code.
                if (clipIndex >= 0 && clipIndex < ClipCount)
                    CurrentClip_private = clipIndex;
            }
        }

        public bool Loop
        {
            get { return loop; }
            // Both copies are written so Initialize can restore the flag from the managed field
            // after a later bind.
            set { loop = value; Loop_private = value; }
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Load runs later through the world context rather than inside OnCreate; isCreated
            // becomes true only after it, so Filenames set meanwhile is read by that Load instead
            // of triggering another.
            World.Context.Post(x =>
            {
                Load();
                isCreated = true;
            }, null);
        }

        public override void OnStart()
        {
            base.OnStart();
            // Example: with CurrentClipLength 4 and a draw of 0.25, Time is set to 1.
            if (RandomizeTimeOffset)
                Time = (float)random.NextDouble() * CurrentClipLength;
        }

        /// <summary>
        /// Activation is forwarded straight to native code; the base class's OnActivate and
        /// OnDeactivate are not called here.
        /// </summary>
        public override void OnActivate()
        {
            Activate_private();
        }

        public override void OnDeactivate()
        {
            Deactivate_private();
        }

        /// <summary>
        /// Returns the digest as lowercase hex, two characters per byte, giving 32 characters for
        /// MD5.
        /// </summary>
        string GetMd5Hash(MD5 md5Hash, string input)
        {
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();
            data.ForEach(x => sBuilder.Append(x.ToString("x2")));
            return sBuilder.ToString();
        }

        /// <summary>
        /// Gives each descendant an id of the form _&lt;md5 of its path&gt;-node, skipping
        /// descendants whose own binder has GenerateUniqueID set; descendants without a binder are
        /// included.
        /// </summary>
        private void CreateUniqueID()
        {
            MD5 md5 = MD5.Create();

            GameObject
                .AllChildren.Where(g =>
                {
                    var c = g.GetComponent<AnimationBinderComponent>();
                    return c == null || !c.GenerateUniqueID;
                })
                .ForEach(g =>
                    g.NodeId = string.Format("_{0}-node", GetMd5Hash(md5, g.Path)));
        }
        /// <summary>
        /// Restores the plain &lt;name&gt;-node id on every descendant; Load calls this before any
        /// hashing, so hashed ids from an earlier load do not linger.
        /// </summary>
        private void ResetUid()
        {
            GameObject
                .AllChildren
                .ForEach(g =>
                    g.NodeId = string.Format("{0}-node", g.Name));
        }
        private void Load()
        {
            bool success = false;

            // if root node is not a collada root node
            // convert it to a collada root node
            string threads_UID = null;

            // threads_UID is set only when this conversion happens; otherwise the bind receives
            // null.
            if (!GameObject.IsColladaRoot() && !GameObject.IsColladaNode())
            {
                ConvertToColladaRootNode();
                threads_UID = GameObject.Name + "-node";
            }

            ResetUid();

            // Filename is non-null only for a single entry, so this is the one-file case; a
            // missing file or a failed animator construction returns without running Initialize.
            if (!string.IsNullOrWhiteSpace(Filename))
            {
                if (!Ixtarex.Util.GlfStream.Exists(Filename))
                {
                    return;
                }
                // fisier animatie
                var animatorInst = ColladaDatabase.ConstructAnimator(Filename);
                if (animatorInst == IntPtr.Zero)
                    return;

                if (GenerateUniqueID)
                {
                    CreateUniqueID();
                    // SkipColladaRootNodeChildren is cleared only around this bind call and set to
                    // true afterwards, whatever it held before.
                    IrrFactory.SkipColladaRootNodeChildren = false;
                    BindAnimationToNode(animatorInst, false, threads_UID);
                    IrrFactory.SkipColladaRootNodeChildren = true;
                }
                else
                {
                    BindAnimationToNode(animatorInst, false, threads_UID);
                }
                success = true;
            }
            else if (Filenames.Count > 0)
            {
                // Two or more files need the package produced by Bake; if that file does not
                // exist, nothing is bound.
                if (!Ixtarex.Util.GlfStream.Exists(AnimationPackageFilename))
                {
                    return;
                }

                var packageInst = ColladaDatabase.ConstructAnimatorPackacge(AnimationPackageFilename);

                if (packageInst == IntPtr.Zero)
                    return;

                if (GenerateUniqueID)
                {
                    CreateUniqueID();
                    IrrFactory.SkipColladaRootNodeChildren = false;
                    BindAnimationToNode(packageInst, true, threads_UID);
                    IrrFactory.SkipColladaRootNodeChildren = true;
                }
                else
                {
                    BindAnimationToNode(packageInst, true, threads_UID);
                }

                success = true;
            }

            // Initialize runs only after a bind succeeded, so every early return leaves native
            // settings as they were.
            if(success) Initialize();
        }
        private void ConvertToColladaRootNode()
        {
            // The dummy scene is constructed only to give the GameObject a collada root node, and
            // is released in finally even if binding throws.
            var dummy = ColladaDatabase.ConstructScene("3d/Objects/Dummy.bdae", World, null);
            try
            {
                GameObject.BindToExistingSceneNode(dummy, true);
            }
            finally
            {
                ColladaDatabase.ReleaseScene(dummy);
            }
        }
        /// <summary>
        /// Each self-assignment reads the current value and writes it back through its setter,
        /// pushing it into the newly bound native animator; Loop reads the managed field, the
        /// others read native state.
        /// </summary>
        void Initialize()
        {
            // force set
            CurrentClip = CurrentClip;
            TimeMS = TimeMS;
            Time = Time;
            Loop = Loop;
            TimeScale = TimeScale;
        }

        public bool UseBaseFileName
        {
            get { return useBaseFileName; }
            set
            {
                if (useBaseFileName != value)
                {
                    useBaseFileName = value;
                }
            }
        }

        public bool IsDirty
        {
            get { return true; }
        }

        /// <summary>
        /// Produces one &lt;animation&gt; element per file, joined with Indent1; name is the int
        /// hash of the filename and url is the file's path relative to the package, so two files
        /// yield two elements on separate lines.
        /// </summary>
        private string GetAnimations()
        {
            return Filenames.Aggregate("", (acc, bdaeFilename) =>
            {
                var daePath = GameApplication.GetAbsolutePath(bdaeFilename);
                var daeRelPath = MakeRelativePath(AnimationPackageFilename, daePath);
                return string.Format(
                    "{0}{1}<animation name='{2}' url='{3}' merge='0' />",
                    acc, acc == "" ? "" : Indent1, (int)HashSum.ComputeHash(bdaeFilename), daeRelPath
                );
            });
        }

        private string GetClips()
        {
            var clips = "";
            foreach (var bdaeFilename in Filenames)
            {
                // Files that ColladaDatabase cannot open are skipped and contribute no clips.
                var cd = ColladaDatabase.FromFile(GameApplication.GetAbsolutePath(bdaeFilename));
                if (cd != null)
                {
                    for (int i = 0; i < cd.GetAnimationClipCount(); ++i)
                    {
                        // Each clip uses its own name as both id and clip, and its file's hash as
                        // animation, matching the name attribute GetAnimations gave that file.
                        clips += string.Format(
                         "{0}<clip id='{1}' animation='{2}' clip='{3}' />",
                         clips == "" ? "" : Indent2, cd.GetAnimationClip(i),
                         (int)HashSum.ComputeHash(bdaeFilename), cd.GetAnimationClip(i)
                        );
                    }
                }
            }
            return clips;
        }

        public void Bake()
        {
            // A single file is bound directly by Load and needs no package; any missing source
            // file ends the bake with nothing written.
            if (Filenames.Count == 1) return;
            foreach (var f in Filenames)
                if (!File.Exists(GameApplication.GetAbsolutePath(f)))
                    return;

            // The XML is written to a .dae beside the .bdae path, passed to ConvertDAE with the
            // package path as output, then deleted.
            var outFile = AnimationPackageFilename.Replace(".bdae", ".dae");
            var outFileBdae = AnimationPackageFilename;

            var dae = string.Format(
                "<?xml version='1.0' encoding='ISO-8859-1' ?>\r\n" +
                "<COLLADA>\r\n" +
                "    <extra>\r\n" +
                "        <library_animation_packages>\r\n" +
                "            <animation_package id='default-package' reference='' root_bone_uid=''>\r\n" +
                "                <animations>\r\n" +
                "                    {0}\r\n" +
                "                </animations>\r\n" +
                "                <dictionaries>\r\n" +
                "                    <dictionary id='default' current='1'>\r\n" +
                "                        <clips id='Clips'>\r\n" +
                "                            {1}\r\n" +
                "                        </clips>\r\n" +
                "                    </dictionary>\r\n" +
                "                </dictionaries>\r\n" +
                "                <weight_tables />\r\n" +
                "                <parametric_controllers />\r\n" +
                "                <linked_nodes />\r\n" +
                "                <animation_graphs />\r\n" +
                "            </animation_package>\r\n" +
                "        </library_animation_packages>\r\n" +
                "    </extra>\r\n" +
                "</COLLADA>",
                GetAnimations(),
                GetClips()
            );

            // The package folder may not exist yet, so it is created before the write.
            var outDir = System.IO.Path.GetDirectoryName(outFile);
            if (!Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            using (var wr = new StreamWriter(outFile.FileStream(FileMode.Create)))
            {
                wr.Write(dae);
            }

            ConvertDAE(outFile, outFileBdae);

            File.Delete(outFile);
            ColladaManager.ReleaseDatabase(outFileBdae);
        }

        private void ConvertDAE(string inputPath, string outputPath)
        {
        }

        private void BindAnimationToNode(IntPtr animatorNode, bool isAnimPackage, string uid = null)
        {
            // '#' in the uid becomes '_' before it reaches native code; null passes through
            // unchanged.
            if (uid != null)
                uid = uid.Replace("#", "_");
            BindAnimationToNode_private(((INativeReference)GameObject).Self, animatorNode, isAnimPackage, uid);
        }

        /// <summary>
        /// Both paths must be absolute for Uri. Example: from C:/data/pkg/a.bdae to
        /// C:/data/anim/walk.bdae gives ../anim/walk.bdae, relative to the package's folder.
        /// </summary>
        static string MakeRelativePath(string fromPath, string toPath)
        {
            if (string.IsNullOrEmpty(fromPath)) throw new ArgumentNullException("fromPath");
            if (string.IsNullOrEmpty(toPath)) throw new ArgumentNullException("toPath");

            Uri fromUri = new Uri(fromPath);
            Uri toUri = new Uri(toPath);

            if (fromUri.Scheme != toUri.Scheme) { return toPath; } // path can't be made relative.
            // Unescaping turns %20 and similar escapes back into literal characters.
            string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            if (toUri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
            {
                // For file URIs, the alternate separator is swapped for the one MorePath reports
                // as primary.
                relativePath = relativePath.Replace(MorePath.AltDirectorySeparatorCharProperty(), MorePath.DirectorySeparatorCharProperty());
            }
            return relativePath;
        }

        #endregion
        #region ICinematicPlayable Members

        /// <summary>
        /// Starts at 1, so EndPlay without a prior BeginPlay sets the scale to 1.
        /// </summary>
        float timeScaleBeforePlay = 1;

        void ICinematicPlayable.BeginPlay()
        {
            // Timeline playback drives time explicitly through TimeMS, so the animator's own
            // advance is stopped until EndPlay; a second BeginPlay keeps the scale saved first.
            if (this.TimeScale != 0)
                timeScaleBeforePlay = this.TimeScale;
            this.TimeScale = 0;
        }

        /// <summary>
        /// relativeTime is in seconds: 2.5 becomes TimeMS 2500. A culler is added on the first Play
        /// only when culling is globally enabled and none is held yet.
        /// </summary>
        void ICinematicPlayable.Play(float absoluteTime, float relativeTime)
        {
            if (animCullerComp == null && AnimationCullerComponent.AnimationCullerEnabled)
            {
                animCullerComp = GameObject.AddComponent<AnimationCullerComponent>();
            }
            TimeMS = relativeTime * 1000;
        }

        void ICinematicPlayable.EndPlay()
        {
            // Removes only the culler this component added in Play, then restores the scale saved
            // by BeginPlay.
            if (animCullerComp != null)
            {
                GameObject.RemoveComponent(animCullerComp);
                animCullerComp = null;
            }
            this.TimeScale = timeScaleBeforePlay;
        }

        #endregion

        public enum InterpolationModeType : int
        {
            Default = 0,
            Step = 1,
            Linear = 2,
            KeySnap = 3
        };
    }
}

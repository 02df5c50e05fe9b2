/*
 * Reads JSON files that list pairs of an object path and an animation file. For each path found in
 * the world, it reuses or adds an AnimationBinderComponent and merges those animation files into
 * its list. Blank filenames are ignored, and missing files are logged as errors and skipped.
 */
using Ixtarex.Aspects;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtarex.Engine
{
    [Component("Animation/Animation Map", false)]
    public class AnimationMapComponent : Component
    {
        struct AnimMapping
        {
            public string GameObjectPath;
            public string AnimFilename;
        }


        [FileName("JSON Files (*.json)", "*.json")]
        public List<string> Filenames { get; set; }



        [Verb]
        public void CreateAnimationBinder()
        {
            // With no filenames, nothing is loaded and no binder is touched.
            if (Filenames == null || Filenames.Count == 0)
            {
                return;
            }

            var mappings = new List<AnimMapping>();

            foreach (var filename in Filenames)
            {
                if (!string.IsNullOrEmpty(filename))
                {
                    string path = GameApplication.GetAbsolutePath(filename);

                    bool fileExists = File.Exists(path);
                    if (fileExists)
                    {
                        mappings.AddRange(Load(path));
                    }

                    // Logs only when the file was missing, so one bad entry does not stop the
                    // other files from loading.
                    this.Log.ErrorWhen(!fileExists, string.Format("Can't load \"{0}\"", filename), "AnimationComponent");
                }
            }

            // Grouping by path looks each target object up once, even when several files name it.
            foreach (var animGroup in mappings.GroupBy(pair => pair.GameObjectPath))
            {
                var targetGo = this.World.Root.FindObject(animGroup.Key);
                // Paths that don't resolve to an object are skipped without a message.
                if (targetGo != null)
                {
                    var animBinder = targetGo.GetComponent<AnimationBinderComponent>() ?? targetGo.AddComponent<AnimationBinderComponent>();
                    // Union keeps the binder's existing filenames and drops duplicates, so running
                    // the verb twice does not add the same file again.
                    animBinder.Filenames = animBinder.Filenames.Union(animGroup.Select(x => x.AnimFilename)).ToList();
                    animBinder.GenerateUniqueID = true;
                    animBinder.SetTemplateOverride("Filenames", true);
                    animBinder.SetTemplateOverride("GenerateUniqueID", true);
                }
            }
        }

        private IEnumerable<AnimMapping> Load(string path)
        {
            using (var textReader = new StreamReader(Ixtarex.Util.FileExtensions.ReadAsStream(path)))
            using (var jsonReader = new JsonTextReader(textReader))
            {
                // Expects a top-level array of two-element arrays. For example, [["Root/Arm",
                // "arm.anim"]] yields path "Root/Arm" and file "arm.anim".
                JArray jmappings = JsonSerializer.Create().Deserialize(jsonReader) as JArray;
                // The Select is lazy but runs over the already parsed JArray, so it still works
                // after the readers are disposed; AddRange enumerates it straight away.
                return jmappings.Select(pair => new AnimMapping { GameObjectPath = ((string)pair[0]), AnimFilename = ((string)pair[1]) });
            }
        }

    }
}

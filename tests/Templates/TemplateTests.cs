/*
 * Tests the template system: TObject trees made from objects, files or streams, which are then
 * applied to existing objects or turned into new ones. It covers base templates, layers, overrides
 * and error reporting through TemplateManager.Default. Each test instance works in a fresh
 * temporary directory that Dispose deletes. Json saves a template to memory and parses it, so
 * whole trees can be compared with JToken.DeepEquals. Tests that set the manager's ErrorHandler
 * reset it in finally, and several release the file templates they load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex.Templates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Templates
{
    public class TemplateTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each test instance its own directory, so files never collide
        /// between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "templates-" + Guid.NewGuid().ToString("N"));

        public TemplateTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Write(string name, string json)
        {
            var path = Path.Combine(dir, name);
            // Lets tests write JSON with single quotes inside C# strings. Every ' becomes ", so
            // values written this way cannot contain an apostrophe.
            File.WriteAllText(path, json.Replace('\'', '"'));
            return path;
        }

        static JToken Json(TObject template)
        {
            var stream = new MemoryStream();
            template.Save(stream, null);
            return JToken.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        }

        /// <summary>
        /// Full type name written as $type in the JSON text.
        /// </summary>
        static readonly string ThingType = typeof(Thing).FullName;

        // Jobs

        [Fact]
        public void ObjectGraphWrittenToFileAndReadBackEqualsTheFirst()
        {
            // The graph covers scalars, an enum, a list, nested Settings with a dictionary,
            // children, references into the tree (Target, Targets) and a value set through
            // SetSecret.
            var root = new Thing { Speed = 3, Label = "root", Mode = Mode.Run, Tags = new List<string> { "a", "b" } };
            root.Settings = new Settings { Scale = 0.5f, Limits = new Dictionary<string, int> { ["max"] = 7 } };
            var child = root.Add("Child");
            child.Speed = 4;
            child.Add("Leaf").Label = "leaf";
            root.Target = child.Child("Leaf");
            root.Targets = new List<Thing> { child.Child("Leaf"), child };
            root.SetSecret(11);

            var path = Path.Combine(dir, "Graph.tx");
            TObject.FromObject(root).Save(path);
            var template = TObject.FromFile(path);
            var copy = template.ToObject<Thing>();
            // Releases the loaded file template from the default manager once the copy is made.
            TemplateManager.Default.ReleaseTemplate(template);

            // Both graphs are serialised again and compared. The next checks show that the
            // references point at objects inside the copy, not at the original objects.
            Assert.True(JToken.DeepEquals(Json(TObject.FromObject(root)), Json(TObject.FromObject(copy))));
            Assert.Same(copy.Child("Child").Child("Leaf"), copy.Target);
            Assert.Equal(new[] { copy.Target, copy.Child("Child") }, copy.Targets);
            Assert.Equal(11, copy.Secret);
            Assert.Equal(0.5f, copy.Settings.Scale);
        }

        [Fact]
        public void TemplateAppliedToExistingObjectSetsItsMembers()
        {
            var thing = new Thing { Speed = 1, Label = "kept" };
            // The text names only Speed, Mode (1, read as Run) and Child. Label is not named, so
            // it stays "kept", and the $type on Child makes a new child.
            var template = TObject.FromStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                "{\"Speed\": 5, \"Mode\": 1, \"Child\": {\"$type\": \"" + ThingType + "\", \"Label\": \"new\"}}")), null);

            template.ApplyTo(thing);

            Assert.Equal(5, thing.Speed);
            Assert.Equal(Mode.Run, thing.Mode);
            Assert.Equal("kept", thing.Label);
            Assert.Equal("new", thing.Child("Child").Label);
            // ApplyTo records the template it applied on the object.
            Assert.Same(template, thing.Template);
        }

        [Fact]
        public void DerivedTemplateOverridesItsBaseAndKeepsTheRest()
        {
            var basePath = Write("Base.tx", "{'$type': '" + ThingType + "', 'Speed': 1, 'Label': 'base', 'Child': {'$type': '" + ThingType + "', 'Speed': 2, 'Label': 'child'}}");
            // $base points at Base.tx by a forward-slash path. The derived file overrides only
            // Speed and the child's Label.
            var derivedPath = Write("Derived.tx", "{'$base': '" + basePath.Replace("\\", "/") + "', 'Speed': 9, 'Child': {'Label': 'changed'}}");

            var derived = TObject.FromFile(derivedPath);
            var thing = derived.ToObject<Thing>();

            Assert.Equal(9, thing.Speed);
            // Node("Label") on the derived template returns the base's value, since the derived
            // file does not name Label.
            Assert.Equal("base", derived.Node("Label").GetValue<string>());
            Assert.Equal("base", thing.Label);
            Assert.Equal(2, thing.Child("Child").Speed);
            Assert.Equal("changed", thing.Child("Child").Label);
            // The declaring template of the built object is the base file, the one that gives its
            // $type.
            Assert.Equal(basePath, thing.GetDeclaringTemplate().SourceName);
            // Walks from derived to base through Base, releasing each, so neither file stays in
            // the manager's Templates.
            for (TObject t = derived; t != null; t = t.Base as TObject)
                TemplateManager.Default.ReleaseTemplate(t);
            Assert.DoesNotContain(TemplateManager.Default.Templates, t => t.SourceName == basePath || t.SourceName == derivedPath);
        }

        [Fact]
        public void LayerExtractedAndMergedBackGivesTheWhole()
        {
            var root = new Thing { Speed = 1 };
            root.Add("Ground").Speed = 2;
            var tree = root.Add("Tree");
            // Tree and everything under it belong to layer "Art", and Ground has no layer.
            tree.TemplateLayer = "Art";
            tree.Add("Leaf").Label = "green";
            var whole = TObject.FromObject(root);

            // ExtractLayer(null) takes the unlayered part, so main lacks Tree and art lacks
            // Ground. Merging art into main gives back JSON equal to the whole.
            var main = (TObject)whole.ExtractLayer(null);
            var art = (TObject)whole.ExtractLayer("Art");
            Assert.Null(main.Node("Tree"));
            Assert.Null(art.Node("Ground"));
            main.MergeWith(art);

            Assert.True(JToken.DeepEquals(Json(whole), Json(main)));
        }

        [Fact]
        public void BadFileFailsWithTheLoadErrorTheCodeNames()
        {
            var missing = Path.Combine(dir, "Missing.tx");
            // With no handler set, both a missing file and truncated JSON throw TemplateException.
            Assert.Throws<TemplateException>(() => TObject.FromFile(missing));
            Assert.Throws<TemplateException>(() => TObject.FromFile(Write("Broken.tx", "{'Speed': ")));

            TemplateManager.Default.ErrorHandler = new Handler();
            try
            {
                // With a handler, the missing file gives the handler's placeholder, marked
                // FileNotFound and named with the requested path. The placeholder is not added to
                // the manager's Templates.
                var placeholder = TObject.FromFile(missing);
                Assert.Equal(TemplateExtensions.LoadError.FileNotFound, placeholder.GetLoadError());
                Assert.Equal(missing, placeholder.SourceName);
                Assert.DoesNotContain(placeholder, TemplateManager.Default.Templates);
            }
            finally
            {
                TemplateManager.Default.ErrorHandler = null;
            }
        }

        /// <summary>
        /// Logs each reported problem as its kind plus a detail, and answers a missing file with an
        /// empty TObject named after the file and marked FileNotFound.
        /// </summary>
        class Handler : ITemplateErrorHandler
        {
            public List<string> Errors = new List<string>();
            public void OnNodeTypeNotFound(TNode node) { Errors.Add("type " + node.Path); }
            public void OnPropertyNotFound(object instance, TName name) { Errors.Add("property " + name); }
            public void OnReferenceNotFound(string referencePath) { Errors.Add("reference " + referencePath); }
            public TObject OnTemplateFileNotFound(string fileName)
            {
                var template = new TObject { Name = Path.GetFileNameWithoutExtension(fileName), SourceName = fileName };
                template.SetLoadError(TemplateExtensions.LoadError.FileNotFound);
                return template;
            }
        }

        // Rules

        [Fact]
        public void TemplateIgnoreLeavesOutAndPutsInMembers()
        {
            var thing = new Thing { Ignored = 5 };
            thing.SetSecret(3);
            var template = TObject.FromObject(thing);

            // Ignored, Name and Parent are all left out, while the value set by SetSecret is
            // written under "secret".
            Assert.Null(template.Node("Ignored"));
            Assert.Null(template.Node("Name"));
            Assert.Null(template.Node("Parent"));
            Assert.Equal(3, template.Node("secret").GetValue<int>());
        }

        [Fact]
        public void ChildrenTheTemplateDoesNotNameAreRemovedUnlessPersistentOnly()
        {
            // A root template naming only one child, Kept, declared as a Thing.
            var template = new TObject(new TObject("Kept") { DeclaredType = ThingType });
            var thing = new Thing();
            thing.Add("Kept");
            thing.Add("Extra");

            // PersistentOnly keeps the unnamed Extra child and a plain apply removes it. Applying
            // with None leaves Template null afterwards, even after the earlier applies.
            template.ApplyTo(thing, ApplyOptions.ObjectComponents | ApplyOptions.PersistentOnly);
            Assert.Equal(new[] { "Kept", "Extra" }, thing.GetTemplateChildren());
            template.ApplyTo(thing, ApplyOptions.ObjectComponents);
            Assert.Equal(new[] { "Kept" }, thing.GetTemplateChildren());
            template.ApplyTo(thing, ApplyOptions.None);
            Assert.Null(thing.Template);
        }

        [Fact]
        public void SavedTreeKeepsTemplatedObjectsAsTheirFileAndOverrides()
        {
            var cratePath = Write("Crate.tx", "{'$type': '" + ThingType + "', 'Speed': 1, 'Label': 'crate', 'Lid': {'$type': '" + ThingType + "', 'Speed': 2}}");
            var root = new Thing();
            var crate = root.Add("Crate");
            var crateTemplate = TObject.FromFile(cratePath);
            crateTemplate.ApplyTo(crate);
            crate.Speed = 8;
            // Marking Speed as overridden makes saving write it alongside the template reference.
            crate.SetTemplateOverride("Speed", true);

            // Crate is saved as a $base pointing at Crate.tx plus only the overridden Speed. Label
            // is left for the base to supply.
            var saved = root.CreateTemplateFromRoot();
            var json = (JObject)Json(saved)["Crate"];
            Assert.Equal(cratePath, (string)json["$base"]);
            Assert.Equal(8, (int)json["Speed"]);
            Assert.Null(json["Label"]);

            var path = Path.Combine(dir, "Level.tx");
            saved.Save(path);
            // Loading combines both files: Speed 8 comes from the level, while Label and Lid come
            // from Crate.tx.
            var copy = TObject.FromFile(path).ToObject<Thing>();
            Assert.Equal(8, copy.Child("Crate").Speed);
            Assert.Equal("crate", copy.Child("Crate").Label);
            Assert.Equal(2, copy.Child("Crate").Child("Lid").Speed);
        }

        [Fact]
        public void FileListsItsLayersAndLoadsThemUnlessExcluded()
        {
            var root = new Thing();
            root.Add("Rock").TemplateLayer = "Art";
            var whole = TObject.FromObject(root);
            ((TObject)whole.ExtractLayer("Art")).Save(Path.Combine(dir, "Level.Art.layer"));
            // The Art layer was saved beside the level as Level.Art.layer, and
            // WriteDefaultTemplate lists "Art" as the level's layer. Loading Level.tx is expected
            // to bring Rock back from that layer file.
            var path = Path.Combine(dir, "Level.tx");
            using (var writer = TemplateWriter.FromFile(path))
                writer.WriteDefaultTemplate((TObject)whole.ExtractLayer(null), new[] { "Art" });

            var loaded = TObject.FromFile(path);
            // Nodes that came from a layer carry its name under TNode.LayerName.
            Assert.Equal("Art", loaded.Node("Rock").Node(TNode.LayerName).GetValue<string>());
            TemplateManager.Default.ReleaseTemplate(loaded);
            // Naming "Art" as excluded loads the level without the layer, so Rock is absent.
            var without = TObject.FromFile(path, new[] { "Art" });
            Assert.Null(without.Node("Rock"));
            TemplateManager.Default.ReleaseTemplate(without);
        }

        [Fact]
        public void UnknownTypeOrMemberThrowsWithoutHandlerAndReachesHandler()
        {
            var badType = new TObject(new TObject("Child") { DeclaredType = "No.Such.Type" });
            var badMember = new TObject(new TValue("Nothing", 1));
            // With no handler, an unknown type and a Settings member declared as Thing both throw.
            Assert.Throws<TemplateException>(() => badType.ApplyTo(new Thing()));
            Assert.Throws<TemplateException>(() => new TObject(new TObject("Settings") { DeclaredType = ThingType }).ApplyTo(new Thing()));

            var handler = new Handler();
            TemplateManager.Default.ErrorHandler = handler;
            try
            {
                // With the handler set, the unknown type and the unresolved $ref are reported
                // instead of thrown, in that order.
                badType.ApplyTo(new Thing());
                TObject.FromStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("{\"Target\": {\"$ref\": \"Nowhere\"}}")), null).ApplyTo(new Thing());
            }
            finally
            {
                TemplateManager.Default.ErrorHandler = null;
            }
            Assert.Equal(new[] { "type Child", "reference Nowhere" }, handler.Errors);
            // Once the handler is cleared, the unknown member "Nothing" throws again.
            Assert.Throws<TemplateException>(() => badMember.ApplyTo(new Settings()));
        }
    }
}

/*
 * A test object tree that implements ITemplatable, so template code can be run against named
 * children, parent links and a per-object set of overridden member names. Children are kept in a
 * list and looked up by name. Add and SetTemplateChild both attach a child by naming it, setting
 * its Parent and appending it unless that instance is already stored under the name. The members
 * include plain values, an enum, a list, a nested Settings object and references to other Things,
 * and some carry TemplateIgnore attributes.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Tests.Templates
{
    public enum Mode
    {
        Idle,
        Run,
    }

    public class Settings
    {
        public float Scale;
        public Dictionary<string, int> Limits { get; set; }
    }

    /// <summary>
    /// A small object tree that keeps its template like the engine's objects do.
    /// </summary>
    public class Thing : ITemplatable
    {
        /// <summary>
        /// Kept in insertion order. Child returns the first entry whose Name matches, so a second
        /// entry with the same name is never found by name.
        /// </summary>
        readonly List<Thing> children = new List<Thing>();
        readonly HashSet<TName> overrides = new HashSet<TName>();

        [NodeName, TemplateIgnore(true)]
        public string Name { get; set; }
        public int Speed { get; set; }
        public string Label { get; set; }
        public Mode Mode { get; set; }
        public List<string> Tags { get; set; }
        public Settings Settings { get; set; }
        public Thing Target { get; set; }
        public List<Thing> Targets { get; set; }
        [TemplateIgnore(true)]
        public int Ignored { get; set; }
        public int Secret { get { return secret; } }
        [TemplateIgnore(false)]
        int secret;

        public Thing Parent { get; private set; }

        public Thing Child(string name)
        {
            return children.FirstOrDefault(c => c.Name == name);
        }

        public Thing Add(string name)
        {
            var child = new Thing();
            ((ITemplatable)this).SetTemplateChild(name, child);
            return child;
        }

        public void SetSecret(int value)
        {
            secret = value;
        }

        public TObject DefaultTemplate { get { return null; } }
        public TObject Template { get; set; }
        public string TemplateLayer { get; set; }
        public ITemplateConverter TemplateConverter { get; set; }

        public void SetTemplateOverride(TName name, bool value)
        {
            // true adds the name to the set and false removes it. Since this is a HashSet, setting
            // an override twice still leaves one entry.
            if (value)
                overrides.Add(name);
            else
                overrides.Remove(name);
        }

        public bool GetTemplateOverride(TName name)
        {
            return overrides.Contains(name);
        }

        public IEnumerable<TName> GetTemplateOverrides()
        {
            return overrides;
        }

        public IEnumerable<string> GetTemplateChildren()
        {
            return children.Select(c => c.Name);
        }

        public ITemplatable GetTemplateChild(string name)
        {
            return Child(name);
        }

        public void SetTemplateChild(string name, ITemplatable child)
        {
            var old = Child(name);
            // A null child removes the entry stored under that name. If no entry has the name, old
            // is null and Remove finds nothing to remove.
            if (child == null)
            {
                children.Remove(old);
                return;
            }
            var thing = (Thing)child;
            thing.Name = name;
            thing.Parent = this;
            // Setting the same instance again under its name only refreshes Name and Parent and
            // does not add a second list entry.
            if (old != thing)
                children.Add(thing);
        }

        public ITemplatable GetTemplateParent()
        {
            return Parent;
        }
    }
}

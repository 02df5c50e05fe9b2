/*
 * Maps objects to TObject nodes and back by reflection over a per-type member list.
 * ConvertToTemplate writes the runtime type name, each templated member and, for an ITemplatable,
 * its layer and named children through the TemplateContext. ConvertFromTemplate takes the
 * context's existing object or creates one, then Apply links it to the node, sets members, hands
 * references to the context, and applies, creates or removes children as the context's
 * ApplyOptions say.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;

namespace Ixtarex.Templates
{
    /// <summary>
    /// Converts objects of a type by reflection: their public fields and properties that can be
    /// read and set, those marked TemplateIgnore(false) too and those marked TemplateIgnore(true)
    /// not, and, for an ITemplatable, its template children.
    /// </summary>
    public class DefaultConverter : ITemplateConverter
    {
        /// <summary>
        /// Shared by every converter and filled once per runtime type through GetOrAdd.
        /// </summary>
        static readonly ConcurrentDictionary<Type, FieldOrPropertyInfo[]> members = new ConcurrentDictionary<Type, FieldOrPropertyInfo[]>();

        readonly Type type;

        public DefaultConverter(Type type)
        {
            this.type = type;
        }

        public virtual bool CanConvertToTemplate(object sourceInstance)
        {
            return type.IsInstanceOfType(sourceInstance);
        }

        public virtual bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
        {
            // Only TObject nodes, and only for targets that are this type or derive from it.
            return type.IsAssignableFrom(targetType) && sourceNode is TObject;
        }

        public virtual TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
        {
            var instanceType = sourceInstance.GetType();
            var node = new TObject { DeclaredType = instanceType.FullName };
            var nameMember = instanceType.GetFieldsOrProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.GetCustomAttribute<NodeNameAttribute>() != null);
            // The first public member marked NodeName names the node when its value is a string;
            // otherwise, or with no such member, the name is "$default".
            node.Name = nameMember?.GetValue(sourceInstance) as string ?? "$default";
            var templatable = sourceInstance as ITemplatable;
            // With OverridesOnly, an object linked to a template writes only the members it marks
            // as overridden; an object without a template writes all of them.
            var overridesOnly = context.OverridesOnly && templatable?.Template != null;
            foreach (var member in Members(instanceType))
            {
                if (overridesOnly && !templatable.GetTemplateOverride(member.Name))
                    continue;
                var value = context.ToNode(member.GetValue(sourceInstance));
                value.Name = member.Name;
                node.Add(value, true);
            }
            if (templatable == null)
                return node;
            if (templatable.TemplateLayer != null)
                node.Add(new TValue(TNode.LayerName, templatable.TemplateLayer), true);
            foreach (var name in templatable.GetTemplateChildren().ToList())
            {
                var child = context.ToTemplate(templatable.GetTemplateChild(name));
                child.Name = name;
                node.Add(child, true);
            }
            return node;
        }

        /// <summary>
        /// Builds an object from the node, or applies the node to the object the context holds.
        /// </summary>
        public virtual object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
        {
            // A non-null object from the context is applied to in place; created records whether
            // Apply is filling a new object.
            var instance = context.TakeExisting();
            var created = instance == null;
            if (created)
                instance = CreateInstance(targetType, sourceNode, context);
            if (instance == null)
                return null;
            if (context.Root == null)
                context.Root = instance;
            BindInstance(instance, sourceNode, context);
            Apply(instance, sourceNode, context, created);
            return instance;
        }

        protected virtual object CreateInstance(Type targetType, TNode sourceNode, TemplateContext context)
        {
            return Activator.CreateInstance(targetType, true);
        }

        /// <summary>
        /// Called on each object before the template's values are set on it.
        /// </summary>
        protected virtual void BindInstance(object instance, TNode sourceNode, TemplateContext context)
        {
        }

        /// <summary>
        /// The child or member of the object that a reference path names by the given name.
        /// </summary>
        public virtual object GetNodeValue(object instance, TName name)
        {
            // A child of that name wins over a member of the same name; a member without a getter,
            // or no match at all, gives null.
            var child = (instance as ITemplatable)?.GetTemplateChild(name.Name);
            if (child != null)
                return child;
            var member = instance.GetType().GetFieldOrProperty(name.Name, BindingFlags.Public | BindingFlags.Instance);
            return member != null && member.Gettable ? member.GetValue(instance) : null;
        }

        void Apply(object instance, TNode node, TemplateContext context, bool created)
        {
            var options = context.Options;
            var templatable = instance as ITemplatable;
            var instanceMembers = Members(instance.GetType());
            // A new object is always linked to its node, an existing one only with
            // ApplyOptions.Templates; a node that is not a TObject leaves Template null.
            if (templatable != null && (created || (options & ApplyOptions.Templates) != 0))
            {
                templatable.Template = node as TObject;
                templatable.TemplateLayer = node.Node(TNode.LayerName).GetValue<string>(null);
                // What a node holds itself overrides its base, except in a whole template file.
                if (!node.IsRoot || node.SourceName == null)
                    foreach (var own in node.Nodes().Where(n => instanceMembers.Any(m => m.Name == n.Name.Name)))
                        templatable.SetTemplateOverride(own.Name, true);
            }

            var named = new HashSet<string>();
            foreach (var child in node)
            {
                var name = child.Name.Name;
                // Unnamed nodes and names starting with "$" are neither members nor children and
                // are skipped.
                if (name == null || name.StartsWith("$"))
                    continue;
                // Names that match no member are reported only for non-templatable objects; on an
                // ITemplatable they name children, and without ObjectComponents they are skipped
                // without a report.
                var member = instanceMembers.FirstOrDefault(m => m.Name == name);
                var value = child as TValue;
                // A reference value is not converted here; the context receives the object, the
                // member and the path, to set later.
                if (member != null && value != null && value.IsReference)
                    context.AddReference(instance, member, (string)value.Value);
                else if (member != null)
                    member.SetValue(instance, context.FromNode(child, member.FieldOrPropertyType));
                else if (templatable == null)
                    context.PropertyNotFound(instance, child.Name);
                else if ((options & ApplyOptions.ObjectComponents) != 0)
                {
                    // Every name the node gives is recorded, whether it is applied, created or
                    // neither, so the removal below keeps it.
                    named.Add(name);
                    var existing = templatable.GetTemplateChild(name);
                    if (existing != null)
                        context.ApplyToChild(instance, existing, child);
                    else if ((options & ApplyOptions.Create) != 0)
                    {
                        var made = context.ToChildObject(instance, child) as ITemplatable;
                        if (made != null)
                            templatable.SetTemplateChild(name, made);
                    }
                }
            }

            // Worked example: Default (1|2|4|16) masked with ObjectComponents|PersistentOnly gives
            // 2, equal to ObjectComponents, so an existing object loses children the node does not
            // name; adding PersistentOnly gives 10 and keeps them. New objects are never pruned.
            // Names are copied to a list first because the loop removes children.
            if (templatable != null && !created && (options & (ApplyOptions.ObjectComponents | ApplyOptions.PersistentOnly)) == ApplyOptions.ObjectComponents)
                foreach (var name in templatable.GetTemplateChildren().Where(n => !named.Contains(n)).ToList())
                    templatable.SetTemplateChild(name, null);
        }

        static FieldOrPropertyInfo[] Members(Type type)
        {
            // Public and non-public members pass through IsTemplated; when several share a name,
            // the last one GetFieldsOrProperties yields is kept.
            return members.GetOrAdd(type, t => t.GetFieldsOrProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(IsTemplated)
                .GroupBy(m => m.Name)
                .Select(g => g.Last())
                .ToArray());
        }

        static bool IsTemplated(FieldOrPropertyInfo member)
        {
            // Both accessors must exist. TemplateIgnore, when present, decides alone: false takes
            // in a non-public member and true drops a public one. Otherwise both accessors must be
            // public, so a private setter leaves the member out.
            if (!member.Gettable || !member.Settable)
                return false;
            var ignore = member.GetCustomAttribute<TemplateIgnoreAttribute>();
            if (ignore != null)
                return !ignore.Ignore;
            return member.IsGetPublic && member.IsSetPublic;
        }
    }
}

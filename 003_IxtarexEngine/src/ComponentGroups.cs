using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections.Concurrent;
using System.Reflection;
using Ixtarex.Util;
using Ixtarex.Collections;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Groups consist of types which inherit from each other (excluding Component), and overloaded
    /// BehaviourManager methods if the type implements them.
    /// 
    /// For example, the Rigidbody class belongs in four groups; the Rigidbody group (Component), the
    /// Transform group (Component), the OnTransformChanged group (Method override), and the Collider group (Component).
    /// 
    /// This lets you avoid unnecessary tests for multiple component types: UpdateManager doesn't
    /// need to bother testing for BehaviourManager<Rigidbody> and BehaviourManager<Transform>,
    /// instead it can test for BehaviourManager<Transform> and see if the component overloaded
    /// OnTransformChanged.
    /// </summary>
    public class ComponentGroupTable
    {
        public Type Type { get; private set; }

        /// <summary>
        /// Filled once, on the first table built, with the public Component methods marked
        /// CachedOverride.
        /// </summary>
        static List<MethodInfo> validComponentMethods = null;

        Collections.HashSet<ComponentGroup> existingGroups;
        Collections.HashSet<ComponentGroup> potentialGroups;

        /// <summary>
        /// The existing groups which are in both the group list and potential group list aka. all the groups that exist and this type is part of them.
        /// </summary>
        [PassCheckSum]
        public IEnumerable<ComponentGroup> ExistingGroups {get {return existingGroups;}}

        ComponentGroupTable(Type type)
        {
            Type = type;

            var interfaceGroups = from i in type.GetInterfaces() select ComponentGroup.FromType(i);
            // The comparer makes groups equal by key and ActiveOnly, so the same interface or type
            // is never added twice.
            potentialGroups = new Collections.HashSet<ComponentGroup>(interfaceGroups, new ComponentGroup.EqualityComparer());

            // For each type in the hierarchy...
            for (var typeInHierarchy = type; typeInHierarchy != null && typeInHierarchy != typeof(object); typeInHierarchy = typeInHierarchy.BaseType)
            {
                // Add it as a group.
                potentialGroups.Add(ComponentGroup.FromType(typeInHierarchy));
            }

            if (validComponentMethods == null)
            {
                validComponentMethods = (from method in typeof(Component).GetMethods() where method.GetCustomAttributes(typeof(CachedOverrideAttribute), false).Any() select method).ToList();
            }

            // for component type, we want to find overloaded methods
            for (int i = 0, c = validComponentMethods.Count; i < c; i++)
            {
                // Looks the method up by name on the concrete type, which may return an override
                // declared further down the hierarchy.
                var methodInfo = type.GetMethod(validComponentMethods[i].Name);

                // The method counts as overridden only when its declaring type differs from the
                // type that first declared it.
                if (methodInfo != null && methodInfo.GetBaseDefinition().DeclaringType != methodInfo.DeclaringType)
                {
                    // Keys the group by the root declaration, so every override of one Component
                    // method lands in the same group.
                    potentialGroups.Add(ComponentGroup.FromMethodInfo(GetBaseMethod(methodInfo)));
                }
            }

            UpdateExistingGroups();
        }

        /// <summary>
        /// Follows GetBaseDefinition until it returns the same method, meaning the original
        /// declaration has been reached.
        /// </summary>
        private MethodInfo GetBaseMethod(MethodInfo method)
        {
            // While the base method isn't our method, keep getting the base method
            while (method.GetBaseDefinition() != method)
            {
                method = method.GetBaseDefinition();
            }

            return method;
        }

        void UpdateExistingGroups()
        {
            Collections.HashSet<ComponentGroup> newGroups = new Collections.HashSet<ComponentGroup>(potentialGroups);

            // Keeps only the groups some manager has registered, so ExistingGroups never lists
            // groups nobody listens to.
            newGroups.IntersectWith(globalExistingGroups);

            existingGroups = newGroups;
        }

        /// <summary>
        /// Checks potential groups, so this is true even before a manager for the group exists.
        /// </summary>
        public bool IsInGroup(ComponentGroup group)
        {
            return potentialGroups.Contains(group);
        }

        static ConcurrentDictionary<Type,ComponentGroupTable> tables = new ConcurrentDictionary<Type, ComponentGroupTable>();

        static ConcurrentHashSet<ComponentGroup> globalExistingGroups = new ConcurrentHashSet<ComponentGroup>();

        /// <summary>
        /// When a new group is created, this method will update the existing group list of all tables.
        /// 
        /// It is called from the BehaviourManager constructor.
        /// </summary>
        /// <param name="group">The created group.</param>
        public static void OnGroupCreated(ComponentGroup group)
        {
            // The tables are refreshed only when the group is new; a repeated group leaves them
            // unchanged.
            if(globalExistingGroups.TryAdd(group))

            lock (tables)
            {
                foreach (var groupTable in tables.Values)
                {
                    groupTable.UpdateExistingGroups();
                }
            }
        }

        public static ComponentGroupTable FromComponent(Component component)
        {
            return FromType(component.GetType());
        }

        public static ComponentGroupTable FromType(Type type)
        {
            // One table per type, cached. Under contention the constructor may run more than once,
            // but only one table is stored.
            return tables.GetOrAdd(type, t => new ComponentGroupTable(t));
        }
    }

    /// <summary>
    /// A group object, which is a way of grouping managers.
    /// </summary>
    public struct ComponentGroup
    {
        public MethodInfo OverridedMethod;
        public Type ImplementedType;
        public Type ManagerType;
        public bool ActiveOnly;

        /// <summary>
        /// Every factory sets key to the type, method or manager it wraps, and the comparer relies
        /// on it.
        /// </summary>
        object key;

        public static ComponentGroup FromMethodInfo(MethodInfo methodInfo)
        {
            return new ComponentGroup {OverridedMethod = methodInfo, key = methodInfo, ActiveOnly = true};
        }

        public static ComponentGroup FromType(Type type)
        {
            return new ComponentGroup { ImplementedType = type , key = type, ActiveOnly = true};
        }

        public static ComponentGroup FromType<T>()
        {
            return FromType(typeof(T));
        }

        public static ComponentGroup FromManager(Type managerType)
        {
            return new ComponentGroup { ManagerType = managerType, key = managerType, ActiveOnly = true};
        }

        /// <summary>
        /// Lets us store ComponentGroups in a HashSet
        /// </summary>
        public class EqualityComparer : IEqualityComparer<ComponentGroup>
        {
            public bool Equals(ComponentGroup x, ComponentGroup y)
            {
                // Keys are compared by reference, since key is typed as object.
                return x.key == y.key && x.ActiveOnly == y.ActiveOnly;
            }

            public int GetHashCode(ComponentGroup obj)
            {
                // For example, the same key with ActiveOnly true and with ActiveOnly false gives
                // hashes that differ by the hashes of true and false.
                return obj.key.GetHashCode() * 23 + obj.ActiveOnly.GetHashCode();
            }
        }
    }

    public struct ComponentExceptionInfo
    {
        public GameObject GameObject;
        public VolatileReference<Component> Component;
        public Type ComponentType;
        public ComponentEventType FailType;
        public Exception Exception;

        public ComponentExceptionInfo(Component component,ComponentEventType failType, Exception exception)
        {
            // The game object is not filled in here, so callers must set it themselves.
            GameObject = null;
            Component = new VolatileReference<Component>(component);
            // The component must not be null, because GetType is called on it.
            ComponentType = component.GetType();
            FailType = failType;
            Exception = exception;
        }
    }
}

/*
 * Declares attributes that annotate classes, properties, fields and methods with editing hints;
 * most are empty markers that matter only by being present, and a few carry strings or flags.
 * VerbAttribute marks public methods as commands. Its static GetVerbs scans an object's methods by
 * reflection and yields a VerbInfo for each qualifying method, holding the instance, the display
 * text and a bound Action. VerbInfo reads the method's EnabledIf and VisibleIf attributes again on
 * each query and resolves the named property on the instance to decide the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;


namespace Ixtarex.Util
{
	[AttributeUsage(AttributeTargets.Class)]
	public class NonCollectionAttribute : Attribute
	{
	}

	[NonCollection]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public class FileNameAttribute : Attribute
	{
		/// <summary>
		/// Tag defaults to "All" and Filter to "*.*". MustExist starts true and has a public
		/// setter, so it can be turned off as a named argument, e.g. [FileName(MustExist = false)].
		/// </summary>
		public FileNameAttribute(string tag = "All", string filter = "*.*")
		{
			Tag = tag;
			Filter = filter;
			MustExist = true;
		}

		public string Tag { get; private set; }
		public string Filter { get; private set; }
		public bool MustExist { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public class FolderAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public class IconAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class SoundAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class AnimationClipAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class MorphemeAnimationClipAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class TextureAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class LocalizationStringAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class InfoTextAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	[NonCollection]
	public class ChoiceAttribute : Attribute
	{
		/// <summary>
		/// The member name is stored exactly as given and is not checked against any member here.
		/// </summary>
		public ChoiceAttribute(string choicesPropertySource)
		{
			ChoicesPropertySource = choicesPropertySource;
		}

		public string ChoicesPropertySource { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class RangeAttribute : Attribute
	{
		/// <summary>
		/// Both bounds are given as member names rather than numeric values, and they are stored as
		/// given.
		/// </summary>
		public RangeAttribute(string minPropertySource, string maxPropertySource)
		{
			MinPropertySource = minPropertySource;
			MaxPropertySource = maxPropertySource;
		}

		public string MinPropertySource { get; private set; }
		public string MaxPropertySource { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class ListAttribute : Attribute
	{
		/// <summary>
		/// A bare [List] allows both adding and removing items; [List(false)] forbids adding only.
		/// </summary>
		public ListAttribute(bool canAddItems = true, bool canRemoveItems = true)
		{
			CanAddItems = canAddItems;
			CanRemoveItems = canRemoveItems;
		}

		public bool CanAddItems { get; private set; }
		public bool CanRemoveItems { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class CanAddItemsAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class AllowEmptyAttribute : Attribute
	{
		/// <summary>
		/// A bare [AllowEmpty] gives Allow true; [AllowEmpty(false)] records an explicit false.
		/// AllowNull follows the same pattern.
		/// </summary>
		public AllowEmptyAttribute(bool allowEmpty = true)
		{
			Allow = allowEmpty;
		}

		public bool Allow { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class AllowNullAttribute : Attribute
	{
		public AllowNullAttribute(bool allowNull = true)
		{
			Allow = allowNull;
		}

		public bool Allow { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class VerbAttribute : Attribute
	{
		/// <summary>
		/// DisplayName stays null, so GetVerbs uses the method name instead.
		/// </summary>
		public VerbAttribute()
		{
			DisplayName = null;
			ShowInContext = true;
			ShowInProperties = true;
		}

		public VerbAttribute(string displayName)
		{
			DisplayName = displayName;
			ShowInContext = true;
			ShowInProperties = true;
		}

		public bool ShowInContext { get; set; }
		public bool ShowInProperties { get; set; }
		public string DisplayName { get; set; }

		/// <summary>
		/// GetVerbs produces one of these for each qualifying method; Action is already bound to
		/// Instance, so invoking it calls the method on that object.
		/// </summary>
		public struct VerbInfo
		{
			public object Instance;
			public string DisplayName;
			public string Description;
			public MethodInfo MethodInfo;
			public Action Action;

			public bool Enabled
			{
				get
				{
					// The attribute is looked up again on every read, inherited ones included. The
					// named property is resolved against Instance over both public and non-public
					// instance members.
					var enabledIfAttribute = (EnabledIfAttribute) MethodInfo.GetCustomAttributes(typeof(EnabledIfAttribute), true).FirstOrDefault();
					var enabledIfProperty = enabledIfAttribute != null ? new PropertyReference(
						Instance, enabledIfAttribute.PropertyName, null,
						BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) : null;

					// A missing attribute and a name that does not resolve both count as no
					// condition, so the verb is enabled. Otherwise the property's value must be a
					// boxed bool for the cast to succeed.
					if (enabledIfProperty != null && !enabledIfProperty.IsResolved)
						enabledIfProperty = null;

					if (enabledIfProperty == null)
						return true;

					return (bool) enabledIfProperty.GetLocalValue();
				}
			}

			public bool Visible
			{
				get
				{
					// Follows the same rule as Enabled but uses VisibleIf: no attribute, or a name
					// that does not resolve, means visible.
					var visibleIfAttribute = (VisibleIfAttribute) MethodInfo.GetCustomAttributes(typeof(VisibleIfAttribute), true).FirstOrDefault();
					var visibleIfProperty = visibleIfAttribute != null ? new PropertyReference(
						Instance, visibleIfAttribute.PropertyName, null,
						BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) : null;

					if (visibleIfProperty != null && !visibleIfProperty.IsResolved)
						visibleIfProperty = null;

					if (visibleIfProperty == null)
						return true;

					return (bool) visibleIfProperty.GetLocalValue();
				}
			}
		}

		/// <summary>
		/// Runs lazily as an iterator, so nothing is inspected until the result is enumerated.
		/// Public instance methods are scanned, and methods that do not qualify are skipped without
		/// error.
		/// </summary>
		public static IEnumerable<VerbInfo> GetVerbs(object instance, bool inProperties, bool inContext, bool needComposable)
		{
			var method = instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
			var mList = method.ToList();

			foreach (var m in mList)
			{
				var v = (VerbAttribute) m.GetCustomAttributes(typeof(VerbAttribute), true).FirstOrDefault();

				// Composable is required only when needComposable is true.
				if (v == null || (m.GetCustomAttributes(typeof(ComposableAttribute), true).FirstOrDefault() == null && needComposable))
					continue;

				// The method is kept if at least one requested surface matches its flags. E.g.
				// ShowInContext true and ShowInProperties false, called with inContext false and
				// inProperties true, is skipped.
				if ((!v.ShowInContext || !inContext) && (!v.ShowInProperties || !inProperties))
					continue;


				// Only void, parameterless methods pass, which lets CreateDelegate below bind the
				// method as an Action; any other signature would throw there.
				if (m.ReturnType != typeof(void) || m.GetParameters().Length != 0)
				{
					continue;
				}

				// Description comes from System.ComponentModel's DescriptionAttribute and is null
				// when that attribute is absent. An empty DisplayName also falls back to the
				// method name.
				var description = (DescriptionAttribute) m.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault();
				yield return new VerbInfo
				             {
					             MethodInfo = m,
					             Instance = instance,
					             Description = description != null ? description.Description : null,
					             DisplayName = string.IsNullOrEmpty(v.DisplayName) ? m.Name : v.DisplayName, 
					             Action = (Action) m.CreateDelegate(typeof(Action), instance)
				             };
			}
		}
	}

	/// <summary>
	/// Used along with Verb when invoked from a visual element so arguments can be provided from the scene view.
	/// At the visual element level, this gets evaluated at EARLY 2D pass.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class ComposableAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class RadiusAttribute : Attribute
	{
		public RadiusAttribute()
		{
		}

		public string Color { get; set; }
		public bool ShowSphere { get; set; }
	}
}

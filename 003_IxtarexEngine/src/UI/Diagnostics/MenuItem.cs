using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Flash.Display;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Engine.UI.Diagnostics
{
    /// <summary>
    /// One entry of a debug menu, made from a static member: it makes its control and loads and
    /// saves its value under UID.
    /// </summary>
    public abstract class MenuItem
    {
        public string Category { get; private set; }
        public string Label { get; private set; }
        /// <summary>
        /// Key of the saved value: the declaring type's full name and the member name.
        /// </summary>
        public string UID { get; private set; }

        protected MenuItem(MemberInfo member, string category)
        {
            Category = category;
            Label = member.Name;
            UID = member.DeclaringType.FullName + "." + member.Name;
        }

        public abstract Control CreateControl();
        public abstract void Load(object value);
        /// <summary>
        /// The value to save, or null for none.
        /// </summary>
        public abstract object Save();
    }

    /// <summary>
    /// A button that calls a static method, then the changed-data callback if one was given.
    /// </summary>
    public class ActionMenuItem : MenuItem
    {
        MethodInfo method;
        Action onDataChanged;

        public ActionMenuItem(string category, MethodInfo method, Action onDataChanged = null) : base(method, category)
        {
            this.method = method;
            this.onDataChanged = onDataChanged;
        }

        public override Control CreateControl()
        {
            Button button = new Button();
            button.Name = Label;
            button.Textfield.TextFormat = DebugMenu.GetTextFormat();
            button.Textfield.Width = 400;
            button.Textfield.Height = 50;
            button.Textfield.Text = Label;
            button.HitRect = new Flash.Geom.Rectangle(0, 0, 400, 50);
            button.TouchTap += Button_TouchTap;
            return button;
        }

        void Button_TouchTap(object sender, TouchEventArgs e)
        {
            method.Invoke(null, null);
            onDataChanged?.Invoke();
        }

        /// <summary>
        /// An action has no value to restore.
        /// </summary>
        public override void Load(object value)
        {
        }

        public override object Save()
        {
            return null;
        }
    }

    /// <summary>
    /// The items a debug menu shows.
    /// </summary>
    public class DebugMenuData
    {
        protected List<MenuItem> allItems = new List<MenuItem>();

        public IEnumerable<MenuItem> Items { get { return allItems; } }

        public event EventHandler DataChanged;

        public void AddItem(MenuItem item)
        {
            allItems.Add(item);
        }

        protected void OnDataChanged()
        {
            DataChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Marks a static property or method for the debug menu.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class DebugAttribute : Attribute
    {
        public string Category { get; private set; }

        public DebugAttribute(string category = null)
        {
            Category = category;
        }
    }

    /// <summary>
    /// Makes a numeric debug property a slider.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DebugRangeAttribute : Attribute
    {
        public float MinValue { get; private set; }
        public float MaxValue { get; private set; }
        public float Interval { get; private set; }

        public DebugRangeAttribute(float minValue, float maxValue, float interval = 0.01f)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            Interval = interval;
        }
    }

    /// <summary>
    /// A debug method that changes the menu's data: the menu is rebuilt after it runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DebugMethodChangedDataAttribute : Attribute
    {
    }
}

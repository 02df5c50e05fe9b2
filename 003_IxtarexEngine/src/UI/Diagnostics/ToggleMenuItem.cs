/*
 * Shows a static enum property in the debug menu as a button that cycles through the enum's
 * members. Each tap advances selectedIndex, shows that member's name and writes the value to the
 * property at once. Save reads the property back, and Load converts the stored integer back to the
 * enum.
 */
using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Events;
using Ixtarex.Engine.UI.Flash.Text;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Reflection;
using UIControl = Ixtarex.Engine.UI.Controls.Control;

namespace Ixtarex.Engine.UI.Diagnostics
{
    public class ToggleMenuItem : MenuItem
    {
        PropertyInfo propertyInfo;
        UIControl control;
        object defaultValue;
        string[] names;
        object[] values;

        int selectedIndex;

        public ToggleMenuItem(string category, PropertyInfo propertyInfo, string[] names, object[] values) : base(propertyInfo, category)
        {
            this.propertyInfo = propertyInfo;

            this.names = names;
            this.values = values;

            defaultValue = propertyInfo.GetValue(null);
            // IndexOf compares with Equals, so the boxed current value is found among the boxed
            // enum values. If it is absent, the index is -1 and the first tap selects index 0.
            selectedIndex = new List<object>(values).IndexOf(defaultValue);
        }

        public override UIControl CreateControl()
        {
            ContainerControl container = new ContainerControl();
            container.Name = propertyInfo.Name;

            Textfield label = new Textfield();
            label.Name = "tf_label";
            label.TextFormat = DebugMenu.GetTextFormat();
            label.Width = 200;
            label.Height = 50;
            label.Text = propertyInfo.Name;
            container.AddChild(label);

            Button button = new Button();
            button.X = 200;
            button.Textfield.TextFormat = DebugMenu.GetTextFormat();
            button.Textfield.Width = 200;
            button.Textfield.Height = 50;
            
            // Re-read at build time, so the red label compares against the value the property had
            // when this control was made.
            defaultValue = propertyInfo.GetValue(null);
            button.Textfield.Text = defaultValue.ToString();

            button.TouchEnd += Button_TouchEnd;
            container.AddChild(button);
            // The hit area is the whole container in the button's coordinates, so a tap on the
            // label part of the row also cycles the value.
            button.HitRect = container.GetBounds(button);

            // Kept so the tap handler can find the label by name.
            return control = container;
        }

        void Button_TouchEnd(object sender, TouchEventArgs touchEvent)
        {
            Button button = sender as Button;
            if (button != null)
            {
                ++selectedIndex;
                // Wraps to the first member: with three values, index 2 advances to 3 and is reset
                // to 0.
                if (selectedIndex > values.Length - 1)
                    selectedIndex = 0;

                button.Textfield.Text = names[selectedIndex];
                propertyInfo.SetValue(null, values[selectedIndex]);
                ((Textfield)control.GetChildByName("tf_label")).TextColor = (uint)(values[selectedIndex].Equals(defaultValue) ? 0xFFFFFF : 0xFF0000);
            }
        }

        /// <summary>
        /// JSON holds enums as their integer values.
        /// </summary>
        public override void Load(object value)
        {
            // Newtonsoft reads JSON integers as Int64, hence the cast before Enum.ToObject.
            if (MoreReflection.IsEnum(propertyInfo.PropertyType))
                value = Enum.ToObject(propertyInfo.PropertyType, (Int64)value);

            propertyInfo.SetValue(null, value);
        }

        public override object Save()
        {
            return propertyInfo.GetValue(null);
        }
    }
}

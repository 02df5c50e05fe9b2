/*
 * Exposes a static float or int property as a slider row in the debug menu. Load writes the stored
 * value into the property and records its snapped form in prevValue, and CreateControl builds a
 * MySlider from the property's current value. Dragging or double-tapping only changes Value; the
 * property itself is updated when Save runs. Text colour shows the state: red when the shown value
 * differs from prevValue, white when it matches, and a light blue label when it equals
 * DefaultValue.
 */
using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Events;
using Ixtarex.Engine.UI.Flash.Text;
using System;
using System.Globalization;
using System.Reflection;

namespace Ixtarex.Engine.UI.Diagnostics
{
    public class SliderMenuItem : MenuItem
    {
        PropertyInfo propertyInfo;

        float minValue;
        float maxValue;
        float interval;
        /// <summary>
        /// int.MinValue marks that nothing has been picked yet. Save writes Value to the property
        /// only after CreateControl or a slider change has replaced that mark.
        /// </summary>
        public float Value = int.MinValue;
        public float DefaultValue = int.MinValue;
        /// <summary>
        /// Snapped copy of the value last applied by Load, used to colour changed values; it stays
        /// 0 until Load runs.
        /// </summary>
        float prevValue;

        public MySlider Slider;

        /// <summary>
        /// Time of the previous tap, used to detect double taps.
        /// </summary>
        DateTime lastEventTime;

        public SliderMenuItem(string category, PropertyInfo propertyInfo, float minValue, float maxValue, float interval = 0.01f) : base(propertyInfo, category)
        {
            this.propertyInfo = propertyInfo;
            this.minValue = minValue;
            this.maxValue = maxValue;
            this.interval = interval;

            // The property is read through Convert.ToSingle, so float and int properties are both
            // accepted here, as in Load.
            DefaultValue = Convert.ToSingle(propertyInfo.GetValue(null));
        }

        public override Control CreateControl()
        {
            // Value starts from the live property rather than from DefaultValue, so a loaded value
            // is what the slider shows.
            Value = Convert.ToSingle(propertyInfo.GetValue(null));

            Slider = new MySlider();
            Slider.Name = Label;
            Slider.tf_label.Text = Label + $"(def: {DefaultValue})";
            Slider.tf_currentValue.Text = Value.ToString();
            Slider.tf_minValue.Text = minValue.ToString();
            Slider.tf_maxValue.Text = maxValue.ToString();
            // The handle is placed by the value's fraction of the range across the slot. With slot
            // X 50, width 300, range 0 to 10 and Value 5, it lands at 50 + 300 * 0.5 = 200.
            Slider.mc_handle.X = Slider.mc_slot.X + Slider.mc_slot.Width * ((Value - minValue) / (maxValue - minValue));
            // This assignment replaces any earlier change handler on the slider.
            Slider.Change = Slider_Changed;
            lastEventTime = DateTime.Now;

            Slider.TouchTap += SliderTouchTapHandler;

            return Slider;
        }

        private void SliderTouchTapHandler(object sender, TouchEventArgs touchEvent)
        {
            var time = DateTime.Now.Subtract(lastEventTime);
            // Two taps less than 250 ms apart reset Value to DefaultValue; a single tap only
            // updates lastEventTime. The first tap is measured from CreateControl.
            if (time.TotalMilliseconds < 250)
            {
                Value = DefaultValue;
                Slider.tf_currentValue.Text = Value.ToString();
                Slider.tf_currentValue.TextColor = (uint)(Value != prevValue ? 0xFF0000 : 0xFFFFFF);
                Slider.tf_label.TextColor = (uint)(Value != prevValue ? 0xFF0000 : 0xFFFFFF);

                // Value was just set to DefaultValue, so this branch always runs here and the
                // label ends light blue.
                if (Value == DefaultValue)
                {
                    Slider.tf_label.TextColor = 0x66CCFF;
                }

                if (Slider != null)
                {
                    Slider.mc_handle.X = Slider.mc_slot.X + Slider.mc_slot.Width * ((Value - minValue) / (maxValue - minValue));
                }
            }

            lastEventTime = DateTime.Now;
        }

        /// <summary>
        /// Only float and int properties are accepted. Any other type throws, and
        /// ReflectionDebugMenuData.Load swallows that, so the stored value is ignored.
        /// </summary>
        public override void Load(object value)
        {
            if (propertyInfo.PropertyType == typeof(float))
                propertyInfo.SetValue(null, Convert.ToSingle(value));
            else if (propertyInfo.PropertyType == typeof(int))
                propertyInfo.SetValue(null, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            else
                throw new InvalidOperationException("SliderMenuItem can only control float or int parameters");

            prevValue = Convert.ToSingle(propertyInfo.GetValue(null));
            // Snaps down to the interval grid and rounds away float noise. With interval 0.25, a
            // stored 1.6 becomes 1.6 - 0.1 = 1.5.
            prevValue -= (prevValue % interval);
            prevValue = (float)Math.Round(prevValue,4);
        }

        public override object Save()
        {
            if (Value != int.MinValue)
            {
                propertyInfo.SetValue(null, Value);
            }

            return propertyInfo.GetValue(null);
        }

        void Slider_Changed(object sender, float newValue, float prevValue)
        {
            MySlider slider = sender as MySlider;

            // newValue is the handle's 0 to 1 position on the bar. With range 0 to 10, 0.33 maps
            // to 3.3; interval 0.5 cuts that to 3.0, which is then rounded to four places.
            float valueSignifiant = (minValue + (maxValue - minValue) * newValue);
            float valueCut = valueSignifiant - (valueSignifiant % interval);
            valueCut = (float)Math.Round(valueCut, 4);

            slider.tf_currentValue.Text = valueCut.ToString();
            // Compares against the field this.prevValue, not the parameter of the same name.
            slider.tf_currentValue.TextColor = (uint)(valueCut != this.prevValue ? 0xFF0000 : 0xFFFFFF);
            slider.tf_label.TextColor = (uint)(valueCut != this.prevValue ? 0xFF0000 : 0xFFFFFF);

            if (valueCut == DefaultValue)
            {
                slider.tf_label.TextColor = 0x66CCFF;
            }

            // Only Value changes here; the property is written when Save runs.
            Value = valueCut;
        }
    }

    /// <summary>
    /// A horizontal ScrollBar, since YScroll is left false. The label and current value sit on the
    /// top row, and the min and max labels sit on the second row with the slot between them.
    /// </summary>
    public class MySlider : ScrollBar
    {
        public Textfield tf_label;
        public Textfield tf_currentValue;
        public Textfield tf_minValue;
        public Textfield tf_maxValue;

        public Sprite mc_handle { get { return handle; } }
        public Sprite mc_slot { get { return slot; } }

        public MySlider()
        {
            tf_label = new Textfield();
            tf_label.Name = "tf_label";
            tf_label.Width = 300;
            tf_label.Height = 50;
            tf_label.TextFormat = DebugMenu.GetTextFormat();
            tf_label.MouseEnabled = false;
            AddChild(tf_label);

            tf_currentValue = new Textfield();
            tf_currentValue.Name = "tf_currentValue";
            tf_currentValue.X = 300;
            tf_currentValue.Width = 100;
            tf_currentValue.Height = 50;
            tf_currentValue.TextFormat = DebugMenu.GetTextFormat();
            tf_currentValue.MouseEnabled = false;
            AddChild(tf_currentValue);

            tf_minValue = new Textfield();
            tf_minValue.Name = "tf_minValue";
            tf_minValue.Y = 50;
            tf_minValue.Width = 50;
            tf_minValue.Height = 50;
            tf_minValue.TextFormat = DebugMenu.GetTextFormat();
            tf_minValue.MouseEnabled = false;
            AddChild(tf_minValue);

            tf_maxValue = new Textfield();
            tf_maxValue.Name = "tf_maxValue";
            tf_maxValue.X = 350;
            tf_maxValue.Y = 50;
            tf_maxValue.Width = 50;
            tf_maxValue.Height = 50;
            tf_maxValue.MouseEnabled = false;
            tf_maxValue.TextFormat = DebugMenu.GetTextFormat();
            AddChild(tf_maxValue);

            slot = new Sprite();
            slot.Name = "slot";
            slot.Graphics.BeginFill(Color32.Gray);
            slot.Graphics.DrawRect(0, 0, 300, 4);
            slot.Graphics.EndFill();
            slot.X = 50;
            // The slot is a 300 by 4 bar running from x 50 to 350, between the min label ending at
            // 50 and the max label starting at 350.
            slot.Y = 77;
            AddChild(slot);

            handle = new Sprite();
            handle.Name = "handle";
            handle.Graphics.BeginFill(Color32.LightSilver);
            handle.Graphics.DrawCircle(0, 0, 8);
            handle.Graphics.EndFill();
            handle.X = 200;
            // A circle of radius 8 centred at y 79, the middle of the 4-pixel slot that starts at
            // y 77.
            handle.Y = 79;
            AddChild(handle);
        }
    }
}

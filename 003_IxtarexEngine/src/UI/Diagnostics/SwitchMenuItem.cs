/*
 * Shows a static bool property as an on/off switch in the debug menu. Each toggle writes the
 * property at once, and Save just reads it back for the JSON file. The label turns red while the
 * value differs from the one the property had when the control was built.
 */
using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Text;
using System;
using System.Reflection;
using UIControl = Ixtarex.Engine.UI.Controls.Control;

namespace Ixtarex.Engine.UI.Diagnostics
{
    public class SwitchMenuItem : MenuItem
    {
        PropertyInfo propertyInfo;
        bool defaultValue;

        public SwitchMenuItem(string category, PropertyInfo propertyInfo) : base(propertyInfo, category)
        {
            this.propertyInfo = propertyInfo;
            defaultValue = (bool)propertyInfo.GetValue(null);
        }

        public override UIControl CreateControl()
        {
            MySwitch sw = new MySwitch();
            sw.Name = Label;
            sw.Textfield.Width = 300;
            sw.Textfield.TextFormat = DebugMenu.GetTextFormat();
            sw.Label = Label;
            sw.Textfield.Height = 50;
            
            // defaultValue is reset to the property's value at build time, so colouring compares
            // against that. Handlers are attached after Checked is set, so this assignment reaches
            // no handler of this item.
            defaultValue = sw.Checked = (bool)propertyInfo.GetValue(null);
			sw.DrawCheckGraphic();

            // Both handlers are removed when the switch leaves the stage; each CreateControl call
            // builds a new switch with its own subscriptions.
            sw.RemovedFromStage += Switch_RemovedFromStage;
            sw.CheckedChanged += Switch_CheckedChanged;
            return sw;
        }

        public override void Load(object value)
        {
            propertyInfo.SetValue(null, value);
        }

        public override object Save()
        {
            return propertyInfo.GetValue(null);
        }

        void Switch_RemovedFromStage(object sender, EventArgs e)
        {
            ((Ixtarex.Engine.UI.Controls.Switch)sender).RemovedFromStage -= Switch_RemovedFromStage;
            ((Ixtarex.Engine.UI.Controls.Switch)sender).CheckedChanged -= Switch_CheckedChanged;
        }

        void Switch_CheckedChanged(object sender, EventArgs e)
        {
            MySwitch swt = (sender as MySwitch);
            swt.Textfield.TextColor = (uint)(swt.Checked == defaultValue ? 0xFFFFFF : 0xFF0000);

            propertyInfo.SetValue(null, swt.Checked);
            // Redraws the square so its colour follows the new state.
            swt.DrawCheckGraphic();
        }
    }

    public class MySwitch : Ixtarex.Engine.UI.Controls.Switch
    {
		/// <summary>
		/// Black 70 by 40 box at x 300, right of the 300-wide label, with the 30 by 30 check square
		/// inset 5 pixels inside it.
		/// </summary>
		public MySwitch() : base()
		{
			// Create container
			bg = new MovieClip(null);
            bg.Graphics.BeginFill(Color32.Black);
			bg.Graphics.DrawRect(0, 0, 70, 40);
			bg.Graphics.EndFill();
			bg.X = 300;
    		bg.Y = 5;
			AddChild(bg);

			// Create check
			check = new MovieClip(null);
			DrawCheckGraphic();
			check.X = bg.X + 5;
			check.Y = bg.Y + 5;
			AddChild(check);
		}

		public void DrawCheckGraphic()
		{
            // Draw it
            check.Graphics.Clear();
			// Clearing first keeps repeated fills from stacking; the square is green when checked
			// and red otherwise.
			check.Graphics.BeginFill(Checked ? Color32.Green : Color32.Red);
			check.Graphics.DrawRect(0, 0, 30, 30);
			check.Graphics.EndFill();
		}
	}
}

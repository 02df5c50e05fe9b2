using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Text;
using System;

namespace Ixtarex.Engine.UI.Controls
{
    /// <summary>
    /// A MovieClip whose timeline is driven by labels: PlayAnim plays from a label, and every
    /// "*_end" label stops the clip there.
    /// </summary>
    public class Control : MovieClip
    {
        public Control()
            : this(null)
        {
        }

        public Control(MovieClipDefinition movieDef)
            : base(movieDef)
        {
            AddScriptToFrames();
        }

        protected virtual void AddScriptToFrames()
        {
            if (CurrentLabels == null)
                return;
            foreach (var label in CurrentLabels)
            {
                if (label.name.EndsWith("_end"))
                    AddFrameScript(label.frame, StopScript);
            }
        }

        /// <summary>
        /// Plays from the label; does nothing when the timeline has no such label.
        /// </summary>
        public void PlayAnim(string label)
        {
            if (GetFrameIndex(label) > -1)
                GotoAndPlay(label);
        }
    }

    /// <summary>
    /// A control that holds other controls.
    /// </summary>
    public class ContainerControl : Control
    {
    }

    /// <summary>
    /// A labelled control with a checked state; check is the clip that shows it.
    /// </summary>
    public class CheckBox : Control
    {
        protected MovieClip check;
        private bool isChecked;

        public event EventHandler CheckedChanged;

        public Textfield Textfield { get; private set; }

        public CheckBox()
        {
            Textfield = new Textfield();
            Textfield.Name = "tf_label";
            Textfield.MouseEnabled = false;
            AddChild(Textfield);
        }

        public string Label
        {
            get { return Textfield.Text; }
            set { Textfield.Text = value; }
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    StartTransition();
                    CheckedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Shows the new state; the base shows the check clip only while checked.
        /// </summary>
        protected virtual void StartTransition()
        {
            if (check != null)
                check.Visible = Checked;
        }
    }

    /// <summary>
    /// A control with a text label.
    /// </summary>
    public class Button : Control
    {
        public Textfield Textfield { get; private set; }

        public Button()
        {
            Textfield = new Textfield();
            Textfield.Name = "tf_label";
            Textfield.MouseEnabled = false;
            AddChild(Textfield);
        }
    }

    public enum MenuEvent
    {
        None,
        Push,
        Pop,
        StackChanged
    }

    public delegate void MenuStackEventHandler(object sender, MenuEventArgs e);
}

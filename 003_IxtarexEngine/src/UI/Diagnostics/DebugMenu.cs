using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Flash.Text;
using System;

namespace Ixtarex.Engine.UI.Diagnostics
{
    /// <summary>
    /// A menu listing the controls of every [Debug] item, one under the other; it is rebuilt when
    /// the data changes, and the values are saved when it leaves the stack.
    /// </summary>
    public class DebugMenu : Menu
    {
        public DebugMenu()
        {
            Build();
            ReflectionDebugMenuData.Instance.DataChanged += Data_Changed;
            Pop += Menu_Pop;
        }

        public static TextFormat GetTextFormat()
        {
            return new TextFormat { Size = 30, Color = 0xFFFFFF };
        }

        void Build()
        {
            RemoveAllChildren();
            float y = 0;
            foreach (MenuItem item in ReflectionDebugMenuData.Instance.Items)
            {
                Control control = item.CreateControl();
                control.Y = y;
                AddChild(control);
                y += System.Math.Max(50, control.Height);
            }
        }

        void Data_Changed(object sender, EventArgs e)
        {
            Build();
        }

        void Menu_Pop(object sender, EventArgs e)
        {
            ReflectionDebugMenuData.Instance.DataChanged -= Data_Changed;
            ReflectionDebugMenuData.Instance.Save();
        }
    }
}

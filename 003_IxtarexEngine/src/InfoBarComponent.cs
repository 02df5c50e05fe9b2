/*
 * Shows a one-line readout of render and network stats as a GUI label, refreshed on every update.
 * The label is created on the first update that finds a GUI. Its background color reflects a
 * weighted draw cost checked against ascending thresholds. The virtual ShouldUpdate, AddLabel,
 * UpdateLabel and RemoveLabel hooks are the only members that touch the GUI, so a subclass can
 * send the output elsewhere.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [Component("Global Components/Info Bar")]
    public class InfoBarComponent : Component, IFastAccess
    {
        public InfoBarComponent()
        {
            LabelScale = 0.5f;
        }

        public float LabelScale { get; set; }

        public bool DisplayCurrentLevelPath { get; set; }

        /// <summary>
        /// -1 means no label exists; GUI ids start at 0.
        /// </summary>
        [FastAccess] 
        protected int label = -1;
        /// <summary>
        /// Entries are paired by index with LimitColors and checked in order. The first threshold
        /// the cost stays under picks the color, so the list must be ascending.
        /// </summary>
        [FastAccess] 
        public List<int> LimitCosts = new List<int>() {25000, 35000, 40000, 56500};
        [FastAccess] 
        public List<Color> LimitColors = new List<Color>() {Color.Grey, Color.Yellow, Color.Orange, Color.Red};
        [FastAccess] 
        public Color TextColor = Color.Black;

        public override void OnDeactivate() {
            if (label != -1) {
              RemoveLabel();
              // Resetting the id makes the next OnUpdate create a new label.
              label = -1;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            if(!ShouldUpdate()) return;
            
            if (label == -1) {
                label = AddLabel();
            }

            var rsInfo = GameApplication.Instance.RenderStats;
            // Each draw call weighs as 200 triangles. Example: 100 draw calls and 10000 triangles
            // give 30000, which is not under 25000 but is under 35000, so the color is Yellow. A
            // cost of 56500 or more matches no threshold and keeps Magenta.
            int cost = rsInfo.DrawCalls * 200 + rsInfo.Triangles;
            Color bgColor = Color.Magenta;
            for (int i = 0; i < LimitCosts.Count; i++)
            {
                if (cost < LimitCosts[i])
                {
                    bgColor = LimitColors[i];
                    break;
                }
            }

            // Frame time in whole milliseconds: 60 FPS gives 1000/60 = 16. Zero FPS gives 0 rather
            // than dividing by zero.
            int dt = rsInfo.FPS > 0 ? 1000 / rsInfo.FPS : 0;
            long ping = World.Client.RTT;
            int ping2 = World.Client.ActionPhaseRTT;
            int rigidBody = World.Physics.ActiveRigidBodiesCount;
            var labelText = "Cost: " + cost + " Draw Calls: " + rsInfo.DrawCalls+ " Triangles: " + rsInfo.Triangles + " FPS: " + rsInfo.FPS + " DT: " + dt + " RTT: " + ping + " AP RTT: " + ping2 + " RB: " + rigidBody;
            if (DisplayCurrentLevelPath)
            {
                labelText += " Current level : " + World.CurrentLevelPath;                
            }
            
            UpdateLabel(bgColor, labelText);  
        }

        protected virtual bool ShouldUpdate()
        {
            return World.GUI != null;
        }
        
        protected virtual int AddLabel()
        {
            return World.GUI.AddLabel("");
        }

        protected virtual void UpdateLabel(Color backgroundColor, string toDisplay)
        {
            World.GUI.UpdateLabel(label, toDisplay, LabelScale, TextColor, backgroundColor);
        }

        protected virtual void RemoveLabel()
        {
            World.GUI.RemoveLabel(label);
        }
    }
}

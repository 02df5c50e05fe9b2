/*
 * Shows an array of HTML strings as a scrolling list, one text field per line, and can scroll it
 * on its own. Setting Lines resets the item count, and each ItemData event is filled by
 * LineDataHandler from the matching line. While the pane is on stage, each ticker tick moves the
 * items up if AutoScrollSpeed is above zero.
 */
using Ixtarex.Engine.UI.Animation;
using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Diagnostics;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using Ixtarex.Engine.UI.Flash.Text;
using System;

namespace Ixtarex.Engine.UI.Controls
{
    public class TextPane : ScrollableListView
    {
        private string[] lines;

        public string[] Lines
        {
            get
            {
                return lines;
            }
            set
            {
                lines = value;
                // ItemCount follows the array length, so each item index given to LineDataHandler
                // maps to one entry of lines.
                ItemCount = lines.Length;
            }
        }
		
		public StyleSheet StyleSheet { get; set; }

        public TextFormat DefaultTextFormat { get; set; }

        public int LineSpacing { get; set; }

        private float autoScrollSpeed;

        public float AutoScrollSpeed
        {
            get
            {
                return autoScrollSpeed;
            }
            set 
            {
                autoScrollSpeed = value;
            }
        }

        public TextPane(ListSettings setting)
            : base(setting)
        {
            ItemData += LineDataHandler;

            AddedToStage += AddedToStageHandler;
            RemovedFromStage += RemovedFromStageHandler;
        }

        private void AddedToStageHandler(object sender, EventArgs e)
        {
            Ticker.Instance.Tick += TimerHandler;
        }

        private void RemovedFromStageHandler(object sender, EventArgs e)
        {
            Ticker.Instance.Tick -= TimerHandler;
        }

        private void TimerHandler(object sender, EventArgs e)
        {
            if (autoScrollSpeed > 0)
            {
                StopThrowEffect();
                StopToNearest();
                // The step is speed times Dt/1000, negated to move items up; for speed 60 and Dt
                // 16 that is -0.96.
                MoveItemsBy(new Vector2(0, autoScrollSpeed * (Ticker.Instance.Dt / 1000f) * -1));
            }
        }

        protected virtual void LineDataHandler(object sender, ListViewItemEventArgs e)
        {
            Textfield field = (Textfield)e.DisplayItem;
			
			field.Name = "Line" + e.ItemIndex;
            field.Width = Setting.ViewBounds.Width;
            field.TextFormat = DefaultTextFormat;
            field.StyleSheet = StyleSheet;
            field.HtmlText = lines[e.ItemIndex];
            // The field's height is its text height plus LineSpacing, which sets the gap between
            // lines.
            field.Height = field.TextHeight + LineSpacing;

            e.DisplayItem = field;
        }
    }
}

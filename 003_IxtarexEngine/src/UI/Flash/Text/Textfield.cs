using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine.UI.Flash.Text
{
    /// <summary>
    /// A text box drawn by the native player (NativeTextfield): plain or HTML text laid out in a
    /// Width x Height box with a TextFormat and an optional StyleSheet.
    /// </summary>
    public class Textfield : InteractiveObject
    {
        /// <summary>
        /// The layout handed to NativeTextfield.SetData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TextfieldData
        {
            public IntPtr text;
            public IntPtr font;
            public float width;
            public float height;
            public float size;
            public uint color;
            [MarshalAs(UnmanagedType.U1)] public bool html;
            [MarshalAs(UnmanagedType.U1)] public bool bold;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TextfieldMetrics
        {
            public float textWidth;
            public float textHeight;
        }

        NativeTextfield native = new NativeTextfield();
        string text = "";
        bool html;
        uint textColor;
        float width = 100, height = 100;
        TextFormat textFormat = new TextFormat();
        StyleSheet styleSheet;

        public Textfield()
        {
            FlashEngine.Instance.RegisterNativeObject(native, this);
            // The default state is pushed at once, so the native text field has data before its
            // first draw.
            Commit();
        }

        public string Text
        {
            get { return text; }
            // Null becomes an empty string. Text and HtmlText share one string, and the last
            // setter used decides whether it is read as HTML.
            set { text = value ?? ""; html = false; Commit(); }
        }

        public string HtmlText
        {
            get { return text; }
            set { text = value ?? ""; html = true; Commit(); }
        }

        /// <summary>
        /// 0xRRGGBB; it overrides the format's color once set.
        /// </summary>
        public uint TextColor
        {
            get { return textColor; }
            set { textColor = value; Commit(); }
        }

        public TextFormat TextFormat
        {
            get { return textFormat; }
            set
            {
                textFormat = value ?? new TextFormat();
                // Assigning a format resets TextColor to the format's colour; set TextColor after
                // TextFormat to override it.
                textColor = textFormat.Color;
                Commit();
            }
        }

        public StyleSheet StyleSheet
        {
            get { return styleSheet; }
            set
            {
                styleSheet = value;
                // The CSS is sent only here, so later changes to Css reach the native side only
                // when a StyleSheet is assigned again.
                native.SetStyleSheet(value != null ? value.Css : "");
            }
        }

        /// <summary>
        /// The size of the text box; it changes the layout, not the scale.
        /// </summary>
        public override float Width
        {
            // The box size drives UpdateLocalBounds, so the base scale stays unchanged.
            get { return width; }
            set { width = value; Commit(); }
        }

        public override float Height
        {
            get { return height; }
            set { height = value; Commit(); }
        }

        public unsafe float TextHeight
        {
            get
            {
                TextfieldMetrics metrics = new TextfieldMetrics();
                // The native side fills the stack struct through this pointer during the call.
                native.GetMetrics((IntPtr)(&metrics));
                return metrics.textHeight;
            }
        }

        unsafe void Commit()
        {
            var data = new TextfieldData();
            // The strings are copied to unmanaged ANSI memory and freed in finally, so the native
            // side must not keep these pointers after SetData returns.
            data.text = Marshal.StringToHGlobalAnsi(text);
            data.font = Marshal.StringToHGlobalAnsi(textFormat.Font);
            try
            {
                data.width = width;
                data.height = height;
                data.size = textFormat.Size;
                data.color = textColor;
                data.html = html;
                data.bold = textFormat.Bold;
                // The pointer is to a stack local and is valid only for the duration of this call.
                native.SetData((IntPtr)(&data));
            }
            finally
            {
                Marshal.FreeHGlobal(data.text);
                Marshal.FreeHGlobal(data.font);
            }
            // A new size changes the bounds of this object and its parents.
            InvalidateCache();
        }

        public override Rectangle UpdateLocalBounds()
        {
            return new Rectangle(0, 0, width, height);
        }

        internal override bool PreRender()
        {
            // Reports whether the glyphs are ready for drawing.
            return native.PreloadGlyphs();
        }

        internal override void DoDisplay(DisplayParams displayParams)
        {
            // While a callback list is being collected, the draw is queued with the current
            // parameters and replayed later through DisplayRender.
            if (displayParams.displayCallbackList != null)
            {
                displayParams.displayCallbackList.Add(new DisplayCallback(this, displayParams));
                return;
            }
            RenderNativeData rnd = new RenderNativeData();
            rnd.matrix = displayParams.matrix;
            rnd.colorTransform = displayParams.colorTransform;
            native.Render(rnd);
        }

        public override void Dispose()
        {
            base.Dispose();
            // native is null after the first Dispose, so a second call does not release it again.
            if (native != null)
            {
                FlashEngine.Instance.DisposeNativeObject(native);
                native = null;
            }
        }
    }

    /// <summary>
    /// Character format of a Textfield.
    /// </summary>
    public class TextFormat
    {
        public string Font { get; set; } = "_sans";
        public float Size { get; set; } = 12;
        /// <summary>0xRRGGBB.</summary>
        public uint Color { get; set; }
        public bool Bold { get; set; }
    }

    /// <summary>
    /// CSS rules for the HTML text of a Textfield.
    /// </summary>
    public class StyleSheet
    {
        public string Css { get; set; } = "";
    }
}

/*
 * Lets scripts put buttons, toggles, lists and labels on a menu loaded from a Flash file, and
 * calls them back when the user uses those controls. Each Add call takes a fresh integer id from
 * one shared counter, stores the callback under that id in the dictionary for its control kind,
 * and dispatches a SHOW_* event carrying the id. Removal dispatches the same event with enabled
 * set to false. The native handlers bound in the constructor get the id back and look up the
 * stored callback, so the id ties the shown control to its delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Aspects;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    [Scriptable]
    [Component("Global Components/GUI")]
    public class GUIComponent : MenuComponent, IFastAccess
    {
        public GUIComponent()
        {
            NativeClass = "Natives";
            File = "Menus/GUI.swf";
            RenderPriority = -1;
            // Each override binds a native event name to a private handler at the end of the
            // class, which looks up the id in the matching dictionary.
            OverrideNativeFunction("NativeOnButtonClicked", new Func<int, bool>(NativeOnButtonClicked));
            OverrideNativeFunction("NativeOnToggle", new Func<int, bool, bool>(NativeOnToggle));
            OverrideNativeFunction("NativeOnListClick", new Func<int, int, bool>(NativeOnListClick));
        }

        /// <summary>
        /// Ids start at 0 and are never reused. Labels draw from this counter too, so ids are
        /// unique across all four control kinds.
        /// </summary>
        [FastAccess]
        private int nextId = 0;

        [FastAccess]
        private Dictionary<int, OnClicked> clicks = new Dictionary<int, OnClicked>();

        [FastAccess]
        private Dictionary<int, OnToggled> toggles = new Dictionary<int, OnToggled>();

        [FastAccess]
        private Dictionary<int, OnSelected> selects = new Dictionary<int, OnSelected>();

        private int AssignId()
        {
            // Post-increment returns the current value, so the first call gives 0 and the next
            // gives 1.
            int id = nextId++;
            return id;
        }

        private int Register<T>(Dictionary<int, T> collection, T callback)
        {
            int id = AssignId();
            // Indexer assignment would overwrite a reused id rather than throw, but ids from
            // AssignId never collide.
            collection[id] = callback;
            return id;
        }

        /// <summary>
        /// Removes every entry whose value equals the callback and yields each removed id. The
        /// default comparer compares delegates by target and method. Because this is an iterator,
        /// nothing is removed until the result is enumerated; the RemoveX overloads do that with
        /// foreach.
        /// </summary>
        private IEnumerable<int> Unregister<T>(Dictionary<int, T> collection, T callback)
        {
            foreach (int key in
                collection.
                    Where(X => EqualityComparer<T>.Default.Equals(X.Value, callback)).
                    Select(Y => Y.Key).
                    ToArray())
            {
                // Removal works here because ToArray copied the keys first. Removing from the
                // dictionary while enumerating it directly would throw InvalidOperationException.
                collection.Remove(key);
                yield return key;
            }
        }

        [Scriptable]
        public delegate void OnClicked();

        [Scriptable]
        public int AddButton(string label, OnClicked onClicked)
        {
            var id = Register(clicks, onClicked);
            // Reusing UpdateButton means the first show and any later relabel send the same
            // SHOW_BUTTON payload.
            UpdateButton(id, label);
            return id;
        }

        [Scriptable]
        public void UpdateButton(int id, string label)
        {
            DispatchEvent("SHOW_BUTTON", new { id, label, enabled = true });
        }

        [Scriptable]
        public void RemoveButton(int id)
        {
            // Only hides the control; the callback stays in clicks under this id. The delegate
            // overload below removes both.
            DispatchEvent("SHOW_BUTTON", new { id, enabled = false });
        }

        [Scriptable]
        public void RemoveButton(OnClicked onClicked)
        {
            // Every id registered with this delegate is hidden, so one delegate shared by several
            // buttons removes them all.
            foreach (var key in Unregister(clicks, onClicked))
            {
                RemoveButton(key);
            }
        }


        [Scriptable]
        public delegate void OnToggled(bool value);

        [Scriptable]
        public int AddToggle(string label, OnToggled onToggled, bool value)
        {
            var id = Register(toggles, onToggled);
            // value sets the toggle's initial state as shown.
            DispatchEvent("SHOW_TOGGLE", new { id, label, enabled = true, value });
            return id;
        }

        [Scriptable]
        public void RemoveToggle(int id)
        {
            DispatchEvent("SHOW_TOGGLE", new { id, enabled = false });
        }

        [Scriptable]
        public void RemoveToggle(OnToggled onToggled)
        {
            foreach (var key in Unregister(toggles, onToggled))
            {
                RemoveToggle(key);
            }
        }


        [Scriptable]
        public delegate void OnSelected(int index);

        [Scriptable]
        public int AddList(string title, OnSelected onSelected, string[] values, int index)
        {
            var id = Register(selects, onSelected);
            DispatchEvent("SHOW_LIST", new { id, title, enabled = true, values, index });
            return id;
        }

        /// <summary>
        /// The callback argument replaces whatever was registered for the id in AddList.
        /// </summary>
        [Scriptable]
        public int UpdateList(int id, string title, OnSelected onSelected, string[] values, int index)
        {
            // Indexer assignment also accepts an id not yet in selects and adds it.
            selects[id] = onSelected;
            DispatchEvent("SHOW_LIST", new { id, title, enabled = true, values, index });
            return id;
        }

        [Scriptable]
        public void RemoveList(int id)
        {
            DispatchEvent("SHOW_LIST", new { id, enabled = false });
        }

        [Scriptable]
        public void RemoveList(OnSelected onSelected)
        {
            foreach (var key in Unregister(selects, onSelected))
            {
                RemoveList(key);
            }
        }


        [Scriptable]
        public int AddLabel(string label)
        {
            // Labels take an id but store no callback, since no native event routes back to them.
            var id = AssignId();
            UpdateLabel(id, label);
            return id;
        }

        [Scriptable]
        public void UpdateLabel(int id, string label, float scale = 1.0f, Color textColor = default(Color), Color backgroundColor = default(Color))
        {
            // The background alpha is kept aside and sent as its own alpha field. Both colors then
            // have alpha cleared before packing, so the packed ints carry only the color channels.
            float bgAlpha = backgroundColor.A;
            textColor.A = 0;
            backgroundColor.A = 0;
            DispatchEvent("SHOW_LABEL", new
            {
                id,
                label,
                textColor = ColorToInt(textColor),
                backgroundColor = ColorToInt(backgroundColor),
                alpha = bgAlpha,
                scale,
                enabled = true
            });
        }

        private uint ColorToInt(Color color)
        {
            // Byte order of the packed value follows BitConverter, which reads the platform's
            // native endianness: B, G, R, A bytes read little-endian give 0xAARRGGBB.
            var bytes = new byte[4];
            color.ToColor32().ToBytes(PixelFormat.BGRA8, bytes, 0);
            return BitConverter.ToUInt32(bytes, 0);
        }

        [Scriptable]
        public void RemoveLabel(int id)
        {
            DispatchEvent("SHOW_LABEL", new { id, enabled = false });
        }

        private bool NativeOnButtonClicked(int id)
        {
            // An id with no stored callback, such as one removed through the delegate overload,
            // makes the indexer throw KeyNotFoundException. Otherwise the callback runs and true
            // is returned.
            clicks[id]();
            return true;
        }

        private bool NativeOnToggle(int id, bool value)
        {
            toggles[id](value);
            return true;
        }

        private bool NativeOnListClick(int id, int value)
        {
            selects[id](value);
            return true;
        }
    }
}

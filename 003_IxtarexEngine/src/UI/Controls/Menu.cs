using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Text;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine.UI.Controls
{
    /// <summary>
    /// A container menu driven by a MenuStack. The stack calls OnPush, OnPop, OnFocusIn and
    /// OnFocusOut and sets MenuStack; none of these are public.
    /// </summary>
    public class Menu : ContainerControl
    {
        /// <summary>
        /// Returns a reference to this Menu's <see cref="MenuStack"/>.
        /// </summary>
        public MenuStack MenuStack { get; internal set; }

        /// <summary>
        /// Invoked when this Menu gets pushed into a <see cref="MenuStack"/>.
        /// </summary>
        public event MenuStackEventHandler Push;

        /// <summary>
        /// Invoked when this Menu gets out of a <see cref="MenuStack"/>.
        /// </summary>
        public event EventHandler Pop;

        /// <summary>
        /// Invoked when this Menu gets focus.
        /// </summary>
        public event EventHandler FocusIn;

        /// <summary>
        /// Invoked when this Menu loses focus.
        /// </summary>
        public event EventHandler FocusOut;

        /// <summary>
        /// Gets or sets a boolean value telling whether the menus below this one should lower their alpha value or not. (default value is false).
        /// </summary>
        public bool IsKeepingBelowVisible { get; set; }

        /// <summary>
        /// Adds listeners to extra frame scripts.
        /// </summary>
        protected override void AddScriptToFrames()
        {
            // Base scripts are added first. A frame label missing from the timeline is skipped, so
            // a menu without focus animations still works.
            base.AddScriptToFrames();

            // focus_in
            if (GetFrameIndex("focus_in") > -1)
            {
                AddFrameScript("focus_in", AnimFocusIn);
            }

            // focus_in_end
            if (GetFrameIndex("focus_in_end") > -1)
            {
                AddFrameScript("focus_in_end", AnimFocusInEnd);
            }

            // focus_out
            if (GetFrameIndex("focus_out") > -1)
            {
                AddFrameScript("focus_out", AnimFocusOut);
            }
            
            // focus_out_end
            if (GetFrameIndex("focus_out_end") > -1)
            {
                AddFrameScript("focus_out_end", AnimFocusOutEnd);
            }
        }
        
        private void AnimFocusIn(MovieClip movie)
        {
        }
        
        private void AnimFocusInEnd(MovieClip movie)
        {
            // Halts the timeline at this label so playback does not run past the end of the
            // focus_in animation.
            Stop();
        }
        
        private void AnimFocusOut(MovieClip movie)
        {
        }
        
        private void AnimFocusOutEnd(MovieClip movie)
        {
            // Halts the timeline so playback does not run past the end of the focus_out animation.
            Stop();
        }
        
        /// <summary>
        /// Called when the menu is pushed in the MenuStack.
        /// </summary>
        internal void OnPush(object param = null)
        {
            // The "show" animation starts before Push handlers run, and the push param reaches
            // only those handlers.
            PlayAnim("show");
            MenuEventArgs e = new MenuEventArgs(MenuEvent.Push, param);
            if (Push != null)
                Push(this, e);
        }

        /// <summary>
        /// Called when the menu is removed from the MenuStack.
        /// </summary>
        internal void OnPop()
        {
            if (Pop != null)
                Pop(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when the menu gets focus in the MenuStack.
        /// </summary>
        internal void OnFocusIn(bool playAnim = false)
        {
            // Visibility is restored here because CreateMenu adds menus hidden and HideMenusBelow
            // may have hidden this one while it was covered.
            Visible = true;
            if (playAnim)
                PlayAnim("focus_in");

            if (FocusIn != null)
                FocusIn(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when the menu loses focus in the MenuStack.
        /// </summary>
        internal void OnFocusOut(bool playAnim = false)
        {
            // Visible is left unchanged; hiding covered menus is done by MenuStack.HideMenusBelow.
            if (playAnim)
                PlayAnim("focus_out");

            if (FocusOut != null)
                FocusOut(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// EventArgs for <see cref="Menu"/> events.
    /// </summary>
    public class MenuEventArgs : EventArgs
    {
        /// <summary>
        /// Gets a value representing this Menu state in the <see cref="MenuStack"/>.
        /// </summary>
        public MenuEvent Type { get; internal set; }

        /// <summary>
        /// Gets additional custom information about the current state of the menu.
        /// </summary>
        public object Param { get; internal set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MenuEventArgs"/> class.
        /// </summary>
        public MenuEventArgs(MenuEvent type = MenuEvent.None, object param = null)
        {
            Type = type;
            Param = param;
        }
    }

    /// <summary>
    /// A MenuStack controls the state of all menus currently running.
    /// </summary>
    public class MenuStack
    {
        /// <summary>
        /// Registration record for a menu type. Container is where new instances of that type are
        /// added as children.
        /// </summary>
        private struct DisposableMenuInfo
        {
            public Type MenuType;
            public DisplayObjectContainer Container;
        }

        /// <summary>
        /// Kinds of deferred alteration. DoEnqueuedStackAlterations replays Push, Pop and
        /// PopAllAbove.
        /// </summary>
        private enum ActionType
        {
            Unknown = 0,

            Push,
            Pop,
            PopAllAbove,
            Switch,
        }

        private struct MenuStackAction
        {
            public ActionType Type;
            public Type MenuType;
            public object Param;
        }

        public static readonly int INVALID_INDEX = -1;

        private Queue<MenuStackAction> actionQueue = new Queue<MenuStackAction>();

        private Dictionary<Type, DisposableMenuInfo> registeredDisposableMenus = new Dictionary<Type, DisposableMenuInfo>();

        /// <summary>
        /// True while an alteration is running its callbacks. Push, Pop or PopAllAbove called
        /// meanwhile, for example from a FocusIn handler, is queued instead of re-entering.
        /// </summary>
        private bool isAlteringStack = false;

        private ActionType currentAction = ActionType.Unknown;

        private List<Menu> stack = new List<Menu>();


        /// <summary>
        /// Invoked when the stack content changes.
        /// </summary>
        public event MenuStackEventHandler StackChanged;

        /// <summary>
        /// Invoked when the stack gets destroyed.
        /// </summary>
        public event EventHandler Destroyed;

        /// <summary>
        /// Destroys the current MenuStack instance.
        /// </summary>
        public void Destroy()
        {
            if (Destroyed != null)
                Destroyed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Registers a Menu type to be disposable. Whenever a disposable Menu gets removed from the MenuStack,
        /// it gets disposed in the container provided.
        /// </summary>
        public void RegisterMenuType(Type menuType, DisplayObjectContainer container)
        {
            DisposableMenuInfo info = new DisposableMenuInfo();

            info.MenuType = menuType;
            info.Container = container;
            // Dictionary.Add throws if the same type is registered twice.
            registeredDisposableMenus.Add(menuType, info);

            // IsSubclassOf is false for DebugMenu itself, so only strict subclasses trigger the
            // load.
            if (menuType.IsSubclassOf(typeof(Ixtarex.Engine.UI.Diagnostics.DebugMenu)))
            {
                Ixtarex.Engine.UI.Diagnostics.ReflectionDebugMenuData.Instance.Load(false);
            }
        }

        /// <summary>
        /// Pushes a new menu to the stack.
        /// </summary>
        public void Push(Type menuType, object param = null)
        {
            if (isAlteringStack)
            {
                MenuStackAction action = new MenuStackAction();
                action.Type = ActionType.Push;
                action.MenuType = menuType;
                action.Param = param;
                actionQueue.Enqueue(action);
                return;
            }

            // Pushing the type already on top does nothing, and param is dropped.
            if (stack.Count > 0 && menuType == Top.GetType())
            {
                return;
            }

            // The stack holds at most one instance per type. A type already lower down is brought
            // back to the top by popping the menus above it, and param is not passed on.
            if (GetMenuIndexInStack(menuType) != INVALID_INDEX)
            {
                PopAllAbove(menuType);
                return;
            }

            // An unregistered type yields null, and the push is silently ignored.
            Menu newMenu = CreateMenu(menuType);
            if (newMenu == null)
            {
                return;
            }

            if (stack.Count > 0)
            {
                // The old top plays focus_out before the new menu is added.
                Top.OnFocusOut(true);
            }

            currentAction = ActionType.Push;
            isAlteringStack = true;
            stack.Add(newMenu);
            newMenu.MenuStack = this;
            newMenu.OnPush(param);
            // The new menu gains focus without the focus_in animation; its entry animation is
            // "show", started in OnPush.
            newMenu.OnFocusIn();

            if (StackChanged != null)
                StackChanged(this, new MenuEventArgs(MenuEvent.Push));

            HideMenusBelow();
            isAlteringStack = false;
            currentAction = ActionType.Unknown;

            // Each replayed call ends by calling this method again, so queued actions run one
            // after another in FIFO order.
            DoEnqueuedStackAlterations();
        }

        /// <summary>
        /// Pops the last pushed menu.
        /// </summary>
        public void Pop()
        {
            if (isAlteringStack)
            {
                MenuStackAction action = new MenuStackAction();
                action.Type = ActionType.Pop;
                actionQueue.Enqueue(action);
                return;
            }

            // Precondition: the stack is not empty. Top is null otherwise.
            Menu lastMenu = Top;
            currentAction = ActionType.Pop;
            isAlteringStack = true;
            // No focus_out animation, because the menu is removed right away.
            lastMenu.OnFocusOut();
            stack.RemoveAt(stack.Count - 1);
            lastMenu.OnPop();
            // Parent is set by CreateMenu's AddChild into the registered container.
            lastMenu.Parent.RemoveChild(lastMenu);
            lastMenu.MenuStack = null;

            if (Top != null)
            {
                // The menu uncovered by the pop regains focus with its focus_in animation.
                Top.OnFocusIn(true);
            }

            if (StackChanged != null)
                StackChanged(this, new MenuEventArgs(MenuEvent.Pop));
            HideMenusBelow();

            isAlteringStack = false;
            currentAction = ActionType.Unknown;

            DoEnqueuedStackAlterations();
        }

        /// <summary>
        /// Pops all menus of the stack until the specified type is on top.
        /// </summary>
        /// <param name="menuType">MenuType</param>
        public void PopAllAbove(Type menuType)
        {
            if (isAlteringStack)
            {
                MenuStackAction action = new MenuStackAction();
                action.Type = ActionType.PopAllAbove;
                action.MenuType = menuType;
                actionQueue.Enqueue(action);
                return;
            }

            int indexMenu = GetMenuIndexInStack(menuType);
            Menu menu = GetMenuByType(menuType);
            Menu lastMenu = Top;

            // Nothing happens if the type is absent or already on top.
            if (menu == lastMenu || indexMenu == INVALID_INDEX)
            {
                return;
            }

            currentAction = ActionType.PopAllAbove;
            isAlteringStack = true;
            // Only the old top gets OnFocusOut. Menus between it and the target get only OnPop.
            lastMenu.OnFocusOut();
            stack.RemoveAt(stack.Count - 1);
            lastMenu.OnPop();
            lastMenu.Parent.RemoveChild(lastMenu);

            // Removes menus from the top down to just above the target. Example: with [A,B,C,D]
            // and target A (index 0), D is removed above, then C (i=2) and B (i=1).
            for (int i = stack.Count - 1; i > indexMenu; i--)
            {
                Menu nextMenu = stack[i];
                stack.Remove(nextMenu);
                nextMenu.OnPop();
                nextMenu.Parent.RemoveChild(nextMenu);
            }

            menu.OnFocusIn(true);

            // Raised with MenuEvent.StackChanged rather than Pop, even though menus were popped.
            if (StackChanged != null)
                StackChanged(this, new MenuEventArgs(MenuEvent.StackChanged));

            HideMenusBelow();
            currentAction = ActionType.Unknown;
            isAlteringStack = false;

            DoEnqueuedStackAlterations();
        }

        /// <summary>
        /// Gets the menu at the top of the stack. Null is returned if nothing is left in the stack.
        /// </summary>
        public Menu Top
        {
            get
            {
                if (stack.Count > 0)
                    return stack[stack.Count - 1];
                else
                    return null;
            }
        }

        /// <summary>
        /// Gets the index of a menu type in the menu stack.
        /// </summary>
        public int GetMenuIndexInStack(Type menuType)
        {
            // Only an exact type matches; a subclass instance is not found.
            for (int i = 0; i < stack.Count; i++)
            {
                if (stack[i].GetType() == menuType)
                {
                    return i;
                }
            }
            return INVALID_INDEX;
        }
        
        /// <summary>
        /// Gets the Menu matching the specified type or null if there is no such instance in stack
        /// </summary>
        public Menu GetMenuByType(Type menuType)
        {
            foreach (var menu in stack)
            {
                if (menu.GetType() == menuType)
                {
                    return menu;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Gets the Menu matching the specified type or null if there is no such instance in stack
        /// </summary>
        public T GetMenuByType<T>()
        {
            // Only an exact match with typeof(T) counts. Returns default(T), null for reference
            // types, when no menu matches.
            foreach (var menu in stack)
            {
                if (menu.GetType() == typeof(T))
                {
                    return (T)Convert.ChangeType(menu, typeof(T));
                }
            }
            return default(T);
        }

        /// <summary>
        /// Allows stack alterations (push, pop and popallabove calls) be enqueued until nothing is altering the current
        /// stack. Called right after alterations are completed
        /// </summary>
        private void DoEnqueuedStackAlterations()
        {
            if (actionQueue.Count > 0)
            {
                MenuStackAction action = actionQueue.Dequeue();
                switch (action.Type)
                {
                    case ActionType.Push:
                        Push(action.MenuType, action.Param);
                        break;
                    case ActionType.Pop:
                        Pop();
                        break;
                    case ActionType.PopAllAbove:
                        PopAllAbove(action.MenuType);
                        break;
                }
            }
        }

        /// <summary>
        /// Creates a menu using it's type.
        /// </summary>
        private Menu CreateMenu(Type menuType)
        {
            // if we're trying to add a utility menu, it must be registered first
            DisposableMenuInfo info;
            if (!registeredDisposableMenus.TryGetValue(menuType, out info))
            {
                return null;
            }

            // Created hidden; OnFocusIn makes it visible once it is pushed.
            Menu newMenu = (Menu)Util.SuperActivator.CreateInstance(menuType);
            newMenu.Visible = false;
            info.Container.AddChild(newMenu);
            return newMenu;
        }

        /// <summary>
        /// Walks down from just under the top; the top itself is never changed. A menu stays
        /// visible only while the top and every menu between them have IsKeepingBelowVisible.
        /// Example: with [A,B,C], C keeping and B not, B stays visible and A is hidden.
        /// </summary>
        private void HideMenusBelow()
        {
            if (stack.Count <= 0)
                return;

            bool topVisible = Top.IsKeepingBelowVisible;
            bool isBlockCreated = false;
            for (int i = stack.Count - 2; i >= 0; i--)
            {
                stack[i].Visible = (topVisible && !isBlockCreated);

                if (!stack[i].IsKeepingBelowVisible)
                {
                    isBlockCreated = true;
                }
            }
        }
    }
}

/*
 * Turns raw touch events recorded by one shared TouchGamepad into touch and focus events on the
 * display objects of a flash stage. ProcessTouches acts only for a component whose stage is
 * ActiveStage: it keeps one Controller per touch id, passes each recorded event to ProcessTouch,
 * sends one HOLD per touch that stayed near its start, then clears the recorded events.
 * ProcessTouch hit-tests with a ray from the stage centre and dispatches BEGIN, MOVE, OVER, OUT,
 * TAP or END to the object found. The primary touch's target becomes Focus, and each focus change
 * raises FocusOut, FocusIn and FocusChanged.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;

namespace Ixtarex.Engine
{
	/**
	 * Implements the touch system to be usable with flash objects
	 */
	public class TouchManager
	{
		/// <summary>
		/// State for one touch id, created on its first event and removed after its ended event.
		/// </summary>
		private class Controller
		{
			public bool primary;
			public TouchGamepad.TouchInfo touchInfo;
			/// <summary>
			/// Time of the previous processed event of this touch; TAP timing is measured from it.
			/// </summary>
			public DateTime lastEventTime;
			/// <summary>
			/// Start of the hold timer, set on the first event and reset on each event once the
			/// touch has strayed beyond HOLD_MAX_DISTANCE.
			/// </summary>
			public DateTime lastMoveEventTime;
			public Vector2 beginScreenPos;
			public Vector2 beginStagePos;
			public Vector2 beginLocalPos;
			/// <summary>
			/// Largest squared screen distance from beginScreenPos seen on MOVE events.
			/// </summary>
			public float maxDistanceSq;
			/// <summary>
			/// Hit target of the last processed event; null until one is processed, which keeps the
			/// HOLD check off.
			/// </summary>
			public InteractiveObject topMost;
			public bool holdSent;
		}
		
		private Dictionary<ulong, Controller> activeControllers = new Dictionary<ulong, Controller>();
		
		/// <summary>
		/// Weak references, so a removed object or stage can be collected and the getters then
		/// return null.
		/// </summary>
		private WeakReference<InteractiveObject> focus = new WeakReference<InteractiveObject>(null);
		
		private WeakReference<Stage> activeStage = new WeakReference<Stage>(null);
		
		public InteractiveObject Focus
		{
			get{ InteractiveObject focusObj = null; focus.TryGetTarget(out focusObj); return focusObj; }
			private set{ focus.SetTarget(value); }
		}
		
		public Stage ActiveStage
		{
			get{ Stage stage = null; activeStage.TryGetTarget(out stage); return stage; }
			set{ activeStage.SetTarget(value); }
		}
		
		public event EventHandler FocusChanged;
		
		public static int TAP_DELAY = 500;			// if we touch and lift in less then this delay it's a tap
		public static int HOLD_DELAY = 750;			// if the touch stays in place for more than this delay it's a hold
		
		public static int TAP_MAX_DISTANCE = 20;			// if the touch moves more than this distance from its original position it's not a tap
		public static int HOLD_MAX_DISTANCE = 20;		// if the touch doesnt move more than this distnace for more than HOLD_DELAY => call the touch hold
		
		/// <summary>
		/// Computed once at type initialization, so changing TAP_MAX_DISTANCE or HOLD_MAX_DISTANCE
		/// later leaves these unchanged. Distances are in screen pixels: 20 px gives 400.
		/// </summary>
		public static int TAP_MAX_DISTANCE_SQ = TAP_MAX_DISTANCE * TAP_MAX_DISTANCE;
		public static int HOLD_MAX_DISTANCE_SQ = HOLD_MAX_DISTANCE * HOLD_MAX_DISTANCE;
		
		/// <summary>
		/// Compared with the raw ev.eventType, not the cast TouchType.
		/// </summary>
		private const int TOUCH_EVENT_ENDED = 2;
		
		/// <summary>
		/// Shared by every TouchManager, with recording switched on so events queue up for
		/// GetNumEvents and GetEvent.
		/// </summary>
		private static TouchGamepad touchGamePad;
		/// <summary>
		/// Id of the touch that began while no other was active; cleared through hasPrimaryTouch
		/// when that touch ends.
		/// </summary>
		private ulong primaryTouchId;
		private bool hasPrimaryTouch;
		
		static TouchManager()
		{
			touchGamePad = new TouchGamepad();
			touchGamePad.SetRecordEvents(true);
		}
		
		public void ProcessTouches(SWFComponent component)
		{
			// Returning here also skips ClearEvents, so recorded events wait for a component on
			// the active stage.
			if (component.Stage != ActiveStage)
			{
				return;
			}
			
			for (int i=0; i < touchGamePad.GetNumEvents(); i++)
			{
				TouchGamepad.TouchEvent ev = touchGamePad.GetEvent(i);
				
				TouchGamepad.TouchInfo touchInfo = new TouchGamepad.TouchInfo();
				touchInfo.touchId = ev.touchId;
				touchInfo.position = ev.position;

				Controller controller = null;
				if (!activeControllers.TryGetValue(ev.touchId, out controller))
				{
					controller = new Controller();
					// Primary only when no other touch is active. Example: A begins and is
					// primary, B begins and is not, A ends; a new touch C is not primary either,
					// because B is still in the map.
					controller.primary = activeControllers.Count == 0;
					activeControllers.Add(touchInfo.touchId, controller);

					if (controller.primary && !hasPrimaryTouch)
					{
						hasPrimaryTouch = true;
						primaryTouchId = ev.touchId;
					}
				}

				ProcessTouch(controller, touchInfo, (TouchEventArgs.TouchType)ev.eventType, component);

				// Removed after ProcessTouch so the END handling still sees this controller's
				// state.
				if (ev.eventType == TOUCH_EVENT_ENDED)
				{
					activeControllers.Remove(ev.touchId);
					if (hasPrimaryTouch && ev.touchId == primaryTouchId)
					{
						hasPrimaryTouch = false;
					}
				}
			}
			
			foreach (var iter in activeControllers.Values)
			{
				// Wall-clock time since the hold timer started; a HOLD needs 750 ms, a known
				// target and no earlier HOLD for this touch, and is checked only while this method
				// runs.
				var passed = DateTime.Now.Subtract(iter.lastMoveEventTime);
				if (passed.TotalMilliseconds >= HOLD_DELAY && iter.topMost != null && !iter.holdSent)
				{
					TouchEventArgs ev = new TouchEventArgs(TouchEventArgs.TouchType.HOLD,
					                                       true, 
					                                       true, 
					                                       (int)iter.touchInfo.touchId, 
					                                       iter.primary, 
					                                       iter.beginLocalPos,
					                                       iter.beginStagePos);
					iter.topMost.DispatchTouchHold(ev);

					// sent once a touch; the larger distance also keeps the touch from ending in a tap
					iter.holdSent = true;
					iter.maxDistanceSq = 100 * HOLD_MAX_DISTANCE_SQ;
				}
			}
			
			touchGamePad.ClearEvents();
		}
		
		/// <summary>
		/// Forgets every touch and clears focus, which dispatches FocusOut to the current focus;
		/// recorded gamepad events stay in place.
		/// </summary>
		public void Reset()
		{
			activeControllers.Clear();
			primaryTouchId = 0;
			hasPrimaryTouch = false;
			SetFocus(null);
		}

		private void ProcessTouch(Controller controller, TouchGamepad.TouchInfo touchInfo, TouchEventArgs.TouchType eventType, SWFComponent component)
		{
			// Without MultiTouch, events of other touches are dropped while a primary is down,
			// leaving their controller untouched; once the primary ends, hasPrimaryTouch is false
			// and every touch passes.
			if (!component.MultiTouch && hasPrimaryTouch && touchInfo.touchId != primaryTouchId)
			{
				return;
			}

			// Position is scaled by the screen render target size, so X 0.5 on a 1920-wide target
			// gives 960; screen pixels then serve as stage coordinates unchanged.
			Vector2 screenPos = new Vector2(touchInfo.position.X * RenderTarget.ScreenRenderTarget.Width, 
			                                touchInfo.position.Y * RenderTarget.ScreenRenderTarget.Height);
			Vector2 stagePos = screenPos;
			
			// Ray from the stage centre, CameraDistance in front of the plane, through the touch
			// point at z = 0.
			Line3 ray = new Line3
			{
				Start = new Vector3(component.Stage.StageWidth/2, component.Stage.StageHeight/2, -component.CameraDistance),
				End = new Vector3(stagePos.X, stagePos.Y, 0)
			};
			
			DisplayObject mesh = component.Stage.GetTopMost(Matrix.Identity, ray);
			
			// A hit that isn't interactive falls back to its parent and then to the stage, so
			// topMost is set for every event below.
			InteractiveObject topMost = mesh as InteractiveObject;
			if ((topMost == null) && (mesh != null) && (mesh.Parent != null))
			{
				topMost = mesh.Parent;
			}
			if (topMost == null)
			{
				topMost = component.Stage;
			}
			Matrix globalMatrix = topMost.GetAbsoluteMatrix();
			
			// Touch point in the target's own coordinates, which its events carry.
			Vector2 localPos = globalMatrix.Inverse() * stagePos;
			
			if (eventType == TouchEventArgs.TouchType.BEGIN)
			{
				TouchEventArgs ev = new TouchEventArgs(TouchEventArgs.TouchType.BEGIN, 
				                                       true, 
				                                       true, 
				                                       (int)touchInfo.touchId, 
				                                       controller.primary,
				                                       localPos,
				                                       stagePos);
				topMost.DispatchBeginTouch(ev);

				// Start positions feed the MOVE distance check and the HOLD event.
				controller.beginScreenPos = screenPos;
				controller.beginStagePos = stagePos;
				controller.beginLocalPos = localPos;
			}
			else if (eventType == TouchEventArgs.TouchType.MOVE)
			{
				TouchEventArgs ev = new TouchEventArgs(TouchEventArgs.TouchType.MOVE,
				                                       true,
				                                       true,
				                                       (int)touchInfo.touchId,
				                                       controller.primary,
				                                       localPos,
				                                       stagePos);

				topMost.DispatchTouchMove(ev);

				// check if we changed our internal object
				if (topMost != controller.topMost)
				{
					TouchEventArgs touchOut;
					TouchEventArgs touchOver;
					// No OUT when there was no earlier target, as for a MOVE arriving before any
					// other event of this touch.
					if (controller.topMost != null)
					{
						// The object left gets the touch point in its own space, as the new one gets it.
						Matrix matrix = controller.topMost.GetAbsoluteMatrix();
						Vector2 prevStagePos = stagePos;
						Vector2 prevLocalPos = matrix.Inverse() * prevStagePos;

						touchOut = new TouchEventArgs(TouchEventArgs.TouchType.OUT,
						                                  true,
						                                  true,
						                                  (int)touchInfo.touchId,
						                                  controller.primary,
						                                  prevLocalPos,
						                                  prevStagePos);

						controller.topMost.DispatchTouchOut(touchOut);
					}


					touchOver = new TouchEventArgs(TouchEventArgs.TouchType.OVER,
						                              true,
						                              true,
						                              (int)touchInfo.touchId,
						                              controller.primary,
						                              localPos,
						                              stagePos);
						
					topMost.DispatchTouchOver(touchOver);
				}

				// Squared to avoid a square root: a move 15 px right and 15 px down gives 450,
				// above TAP_MAX_DISTANCE_SQ of 400, so that touch can no longer tap.
				controller.maxDistanceSq = Math.Max(screenPos.DistanceSq(controller.beginScreenPos), controller.maxDistanceSq);
				
			}
			else if (eventType == TouchEventArgs.TouchType.END)
			{
				// Measured from this touch's previous event, not from BEGIN: BEGIN at 0 ms, a
				// small MOVE at 400 ms and END at 700 ms gives 300 ms, so it taps if it stayed
				// within 20 px. TAP goes out before END, to the same target.
				TimeSpan span = DateTime.Now.Subtract(controller.lastEventTime);
				
				if ((span.TotalMilliseconds < TAP_DELAY && controller.maxDistanceSq < TAP_MAX_DISTANCE_SQ))
				{
					TouchEventArgs ev = new TouchEventArgs(TouchEventArgs.TouchType.TAP, 
					                                       true, 
					                                       true, 
					                                       (int)touchInfo.touchId, 
					                                       controller.primary,
					                                       localPos,
					                                       stagePos);
					topMost.DispatchTouchTap(ev);
				}
				
				TouchEventArgs evEnd = new TouchEventArgs(TouchEventArgs.TouchType.END, 
				                                          true, 
				                                          true, 
				                                          (int)touchInfo.touchId, 
				                                          controller.primary,
				                                          localPos,
				                                          stagePos);
				topMost.DispatchTouchEnd(evEnd);
				
			}

			// Focus follows the primary touch's target on every event, END included.
			if (controller.primary)
			{
				SetFocus(topMost);
			}
			
			// maxDistanceSq only grows, so once the touch has strayed beyond HOLD_MAX_DISTANCE
			// every later event resets the hold timer; MinValue marks a fresh controller.
			if (controller.maxDistanceSq > HOLD_MAX_DISTANCE_SQ || controller.lastMoveEventTime == DateTime.MinValue)
			{
				controller.lastMoveEventTime = DateTime.Now;
			}
			controller.lastEventTime = DateTime.Now;
			controller.touchInfo = touchInfo;
			// Stored after dispatch so the next MOVE can compare against it for OUT and OVER.
			controller.topMost = topMost;
			
		}

		/// <summary>
		/// Does nothing when next is already the focus; otherwise FocusOut reaches the old object
		/// before FocusIn reaches the new one, then Focus is stored and FocusChanged raised.
		/// </summary>
		private void SetFocus(InteractiveObject next)
		{
			if (next != Focus)
			{
				if (Focus != null)
				{
					Focus.DispatchFocusOut(new FocusEventArgs(true, false));
				}
				if (next != null)
				{
					next.DispatchFocusIn(new FocusEventArgs(true, false));
				}

				Focus = next;
				if (FocusChanged != null)
				{
					FocusChanged(this, new EventArgs());
				}
			}
		}
	}
}

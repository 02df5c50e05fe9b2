/*
 * Tracks popup state from a stream of event ids and tells the caller whether a popup redirection
 * should be queued. FADE_OUT marks a popup as shown and FADE_IN marks it as closed; both return
 * false. POPUP_REDIRECTION sets the redirect flag and then decides. Any other id returns false and
 * changes nothing.
 */
using System;

namespace Ixtarex.Engine
{
    public static class PopUpRedirectionHelper
    {
        public static bool popupShown = false;
        public static bool popupRedirect = false;
        public static bool popupClosed = false;
        public static bool sendPopupToQueue= false;

        public static bool sendPopUpToQueue(String eventID)
        {
            if (eventID == "FADE_OUT")
            {
                popupShown = true;    
                popupClosed = false;
                popupRedirect = false;
                return false;
            }
            else if (eventID == "POPUP_REDIRECTION")
            {
                popupRedirect = true;
            }
            else if (eventID == "FADE_IN")
            {
                popupClosed = true;
                popupShown = false;
                popupRedirect = false;
                return false;
            }
            else return false;

            // Trace: FADE_OUT then POPUP_REDIRECTION sets sendPopupToQueue and returns true. After
            // a FADE_IN, another POPUP_REDIRECTION reaches the second branch, which clears every
            // flag and returns false.
            if (popupShown && popupRedirect && !popupClosed)
            {
                sendPopupToQueue = true;
            }
            else if(popupRedirect && sendPopupToQueue && popupClosed)
            {
                sendPopupToQueue = false;
                popupRedirect = false;
                popupClosed = false;
                popupShown = false;
            }
            return sendPopupToQueue;
            
        }
    }
}

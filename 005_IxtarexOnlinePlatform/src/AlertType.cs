/*
 * Wraps an alert type's wire string in a struct, with named values for the known types and an All
 * list that Listen sends as its default filter. Any string converts in either direction, so types
 * the list doesn't know still round-trip. A default-constructed value holds null and converts to
 * null.
 */
using System.Collections.Generic;
 
namespace Ixtarex.OnlinePlatform
{
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.StringConverter))]
    public struct AlertType
    {
        public static readonly AlertType Message = "message";
        public static readonly AlertType Connection = "connection";
        public static readonly AlertType ConnectionRequest = "connection_request";
        public static readonly AlertType ConnectionRequestAccepted = "connection_request_accepted";
        public static readonly AlertType Invitation = "invitation";
        public static readonly AlertType WallPost = "wall_post";
        public static readonly AlertType JoinRoom = "join_room";
        public static readonly AlertType LefRroom = "left_room";
        public static readonly AlertType OnlineStatus = "online_status";
        public static readonly AlertType GroupRequest = "group_request";
 
        /// <summary>
        /// ListenRequest joins this list with commas, giving "message,connection,…". The list must
        /// stay below the fields it names, because static initializers run in textual order and
        /// earlier the fields would still be default values.
        /// </summary>
        public static readonly List<AlertType> All = new List<AlertType>
        {
            Message,
            Connection,
            ConnectionRequest,
            ConnectionRequestAccepted,
            Invitation,
            WallPost,
            JoinRoom,
            LefRroom,
            OnlineStatus,
            GroupRequest
        };
 
        private readonly string alertType;
 
        private AlertType(string alertType) { this.alertType = alertType; }
 
        public static implicit operator string(AlertType alertType) { return alertType.alertType; }
        public static implicit operator AlertType(string alertType) { return new AlertType(alertType); }
        public static AlertType FromName(string alertType) { return new AlertType(alertType); }
        public override string ToString() { return alertType; }
    }
}

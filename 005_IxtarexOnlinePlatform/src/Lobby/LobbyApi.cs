using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform.Lobby
{
    public static class LobbyApi
    {
        /// <exception cref="NullReferenceException">User is null</exception>
        public static JObject Login(string encryptedToken, RoomUser user)
        {
            // A null user fails here, before any JSON is built, so the null branch below never
            // runs.
            if (user == null)
            {
                throw new NullReferenceException("Null RoomUser in LobbyApi Login");
            }

            // The user's fields form the base object. Its "action" and "access_token" keys are
            // then overwritten.
            JObject jsonObj = (user != null ? user.ToJObject() : new JObject());
            jsonObj["action"] = "login";
            jsonObj["access_token"] = encryptedToken;
            return jsonObj;
        }

        /// <summary>
        /// <para>Sends a request to create a match room with the specified room information.</para>
        /// </summary>
        /// <param name="serverType">The type of server that will be used to create the room. Usual values include: "ghost" for relay servers, "p2p_dedicated" for direct connections, or "cluster" for automatic server choice.</param>
        /// <param name="roomInfo">Parameters for the room.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject CreateRoom(string serverType, Dictionary<string, object> roomInfo)
        {
            var jsonObj = new JObject();
            jsonObj["action"] = "create room";
            // The server type is written first, so a "server_type" or "action" key in roomInfo
            // overrides it.
            jsonObj["server_type"] = serverType;

            if (roomInfo != null)
            {
                foreach (var data in roomInfo)
                {
                    // new JValue accepts only primitive values. Collections or other objects in
                    // roomInfo throw here.
                    jsonObj[data.Key] = new JValue(data.Value);
                }
            }
            return jsonObj;
        }

        /// <summary>
        /// Sends a request to join the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room to join.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject JoinRoom(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "join room";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }

        /// <summary>
        /// Sends a request to leave the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room to leave.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject LeaveRoom(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "leave room";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }

        /// <summary>
        /// Sends a request to delete the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room to delete.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject DeleteRoom(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "delete room";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }

        /// <summary>
        /// Sends a request to update the information of the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room to update.</param>
        /// <param name="roomInfo">Info about the room that needs updating.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject UpdateRoom(string roomId, Dictionary<string, object> roomInfo)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "update room";
            jsonObj["room_id"] = roomId;

            if (roomInfo != null)
            {
                foreach (var data in roomInfo)
                {
                    // As in CreateRoom, a roomInfo key can overwrite "action" or "room_id", and
                    // non-primitive values throw.
                    jsonObj[data.Key] = new JValue(data.Value);
                }
            }
            return jsonObj;
        }

        /// <summary>
        /// Sends a request to update the information of the specified room's user given the room's ID.
        /// </summary>
        /// <remarks>
        /// If used to elect a new leader, then the leader becomes the new owner of the room (the room version
        /// does not change) and no information about the previous owner/leader are sent to the new owner/leader.
        /// </remarks>
        /// <param name="roomId">Id of the room to update.</param>
        /// <param name="user">Info about the room's user that needs updating.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject UpdateUser(string roomId, RoomUser user)
        {
            // Unlike Login, a null user is allowed here and sends only the action and room id.
            JObject jsonObj = (user != null ? user.ToJObject() : new JObject());
            jsonObj["action"] = "update user";
            jsonObj["room_id"] = roomId;
            return jsonObj;
        }

        /// <summary>
        /// Sends a request to launch the game of the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room which corresponds to the game.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject LaunchGame(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "launch game";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }

        /// <summary>
        /// Sends a request to get the info of the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject GetRoomInfo(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "get room info";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }

        /// <summary>
        /// Sends a request to get the controller information for the specified room given its ID.
        /// </summary>
        /// <param name="roomId">Id of the room.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject GetGameController(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "get game controller";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }

        /// <summary>
        /// Sends a request that notifies ULL when the client application is connected to the game server.
        /// </summary>
        /// <param name="roomId">The room's unique ID.</param>
        /// <returns>A JSON object that can be sent to ULL.</returns>
        public static JObject ConnectGame(string roomId)
        {
            JObject jsonObj = new JObject();
            jsonObj["action"] = "connect game";
            jsonObj["room_id"] = roomId;

            return jsonObj;
        }
    }
}

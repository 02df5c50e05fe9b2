/*
 * Keeps a synced list of chat senders keyed by credential, with their latest known nickname.
 * Incoming messages update it through OnChatMessageReceived, and GetUserName reads names back from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Ixtarex.Engine
{
    public class ChatUsersManager
    {
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public List<UpdatedUser> Users { get; set; } = new List<UpdatedUser>();

        public class UpdatedUser
        {
            public OnlinePlatform.ChatUser User { get; set; }
            public DateTimeOffset LastMessageDate { get; set; }
        }

        /// <summary>
        /// Returns true only when an existing entry changes: a newer message whose sender nickname
        /// differs. A newly added user returns false, and a newer message with the same nickname
        /// leaves LastMessageDate untouched.
        /// </summary>
        public bool OnChatMessageReceived(OnlinePlatform.ChatMessage message)
        {
            var modified = false;

            var updatedUser = Users.FirstOrDefault(x => x.User.Credential == message.Sender.Credential);

            if (updatedUser == null)
            {
                updatedUser = new UpdatedUser()
                {
                    User = message.Sender,
                    LastMessageDate = message.DateSent,
                };

                Users.Add(updatedUser);
            }
            else if (message.DateSent > updatedUser.LastMessageDate && updatedUser.User.Nickname != message.Sender.Nickname)
            {
                updatedUser.User = message.Sender;
                updatedUser.LastMessageDate = message.DateSent;

                modified = true;
            }

            return modified;
        }

        public string GetUserName(OnlinePlatform.Credential cred, string usernameFromMessage)
        {
            var name = Users.FirstOrDefault(x => x.User.Credential == cred)?.User?.Nickname;
            // Falls back from the stored nickname to the message's name, then to an empty string.
            return name ?? usernameFromMessage ?? "";
        }
    }
}

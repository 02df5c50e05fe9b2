using System;
using Ixtarex.OnlinePlatform;
using System.Collections.Generic;

namespace Ixtarex.Engine.UI.Controls.Online
{
    /// <summary>
    /// Message data wrapper type, used to store additional information about each chat message.
    /// </summary>
    public struct ChatMessageData
    {
        /// <summary>
        /// Message wrapped in the current data struct
        /// </summary>
        public ChatMessage Message { get; private set; }

        /// <summary>
        /// Flag indicating whether the message originates from the current (local) user, or from someone else.
        /// </summary>
        public bool IsMine { get; private set; }

        /// <summary>
        /// Flag indicating whether the current message has already been shown on screen or not.
        /// </summary>
        public bool IsNew { get; private set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ChatMessageData"/> struct.
        /// </summary>
        /// <param name="message">Wrapped message</param>
        /// <param name="isNew">Transient flag</param>
        /// <param name="isMine">Author flag</param>
        public ChatMessageData(ChatMessage message, bool isNew, bool isMine)
        {
            this.Message = message;
            this.IsNew = isNew;
            this.IsMine = isMine;
        }

        /// <summary>
        /// Marks the current message as already shown.
        /// </summary>
        public void ToOld()
        {
            // This is a struct, so calling ToOld on a copy leaves the stored value still new. A
            // value taken from a queue or from ChatControlEventArgs.Message is such a copy.
            this.IsNew = false;
        }
    }

    /// <summary>
    /// Event data pairing a channel name with a copy of one message's data.
    /// </summary>
    public class ChatControlEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the chat channel the current message is bound to.
        /// </summary>
        public string Channel { get; private set; }

        /// <summary>
        /// Gets the chat message data through which this event was triggered.
        /// </summary>
        public ChatMessageData Message { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChatControlEventArgs"/> class.
        /// </summary>
        /// <param name="channel">Chat channel.</param>
        /// <param name="message">Storage for chat message data.</param>
        public ChatControlEventArgs(string channel, ChatMessageData message)
        {
            this.Channel = channel;
            this.Message = message;
        }
    }

    /// <summary>
    /// Contains all the information received from a chat channel component, as well as this control's parsing progress
    /// with regards to the aforementioned component.
    /// </summary>
    public class ChatChannelInfo
    {
        /// <summary>
        /// Component bound to the chat channel being held by this data object.
        /// </summary>
        public ChatComponent Component { get; private set; }

        /// <summary>
        /// Queue containing all the chat messages received from the chat channel via the component.
        /// </summary>
        public Queue<ChatMessageData> AllMessages { get; private set; }

        /// <summary>
        /// This chat channel's queue of fresh messages (received from the component and yet to be displayed in the
        /// chat control).
        /// </summary>
        public Queue<ChatMessageData> NewMessages { get; private set; }
        
        /// <summary>
        /// Last input data index used by the chat control when reading the new messages
        /// available within this chat channel.
        /// </summary>
        public int LastDataIndex { get; private set; }

        /// <summary>
        /// Flag indicating that the current chat channel is ready to show new messages on screen.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChatChannelInfo"/> class.
        /// </summary>
        /// <param name="component">Chat component</param>
        public ChatChannelInfo(ChatComponent component)
        {
            // A new channel starts with empty queues, no messages read and not ready.
            this.Component = component;
            this.AllMessages = new Queue<ChatMessageData>();
            this.NewMessages = new Queue<ChatMessageData>();

            this.LastDataIndex = 0;
            this.IsReady = false;
        }

        /// <summary>
        /// Updates the chat control's progress in reading chat messages from the current chat channel.
        /// </summary>
        /// <param name="newIndex">New input data index.</param>
        public void UpdateLastDataIndex(int newIndex)
        {
            // No check is made; any value is stored, including one lower than the current index.
            this.LastDataIndex = newIndex;
        }

        /// <summary>
        /// Sets the ready flag for this chat channel.
        /// </summary>
        public void Ready()
        {
            // One-way: nothing shown here ever clears IsReady again.
            this.IsReady = true;
        }
    }
}

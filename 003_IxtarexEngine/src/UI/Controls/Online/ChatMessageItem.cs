/*
 * Shows one chat message as a movie clip with sender, date and message text fields. Each property
 * setter stores its value in a private field and copies it into the matching text field.
 * Subclasses shape the display through two virtual hooks: Resize, called after the message text
 * changes, and FormatDate, which turns the date into the shown text.
 */
using System;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Text;

namespace Ixtarex.Engine.UI.Controls.Online
{
    public class ChatMessageItem : MovieClip
    {
        /// <summary>
        /// The property setters below write into these text fields, so the fields must be assigned
        /// before any property is set.
        /// </summary>
        protected Textfield tfSender;

        protected Textfield tfDate;

        protected Textfield tfMessage;

        private string senderName;
        public string SenderName
        {
            get
            {
                return senderName;
            }
            set
            {
                senderName = value;
                tfSender.Text = value;
            }
        }

        private DateTime date;
        public DateTime Date
        {
            get
            {
                return date;
            }
            set
            {
                date = value;
                tfDate.Text = FormatDate(value);
            }
        }

        private string message;
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                tfMessage.HtmlText = value;
                Resize();
            }
        }

        /// <summary>
        /// Avoids usage outside AS3.
        /// </summary>
        public ChatMessageItem()
            : base(null)
        {
        }

        /// <summary>
        /// Resize main components to fit current contents (text fields).
        /// </summary>
        protected virtual void Resize()
        {
        }

        /// <summary>
        /// Converts data timestamp into time formatted string.
        /// </summary>
        /// <param name="dt">Timestamp</param>
        /// <returns>Date and time formatted string</returns>
        protected virtual string FormatDate(DateTime dt)
        {
            return dt.ToString();
        }
    }
}

using System;

namespace Ixtarex.Engine
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The enum's numeric value as an int (SocketError codes, HTTP status codes, layers...).
        /// </summary>
        public static int ToInt(this Enum value)
        {
            return Convert.ToInt32(value);
        }
    }
}

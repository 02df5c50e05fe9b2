namespace Ixtarex.Engine
{
    public static class NamingStyle
    {
        /// <summary>
        /// True for one word in Pascal style: an upper-case letter followed only by lower-case
        /// letters and digits ("Menu", "Shop2"; not "MainMenu", "menu" or "").
        /// </summary>
        public static bool IsPascalNamingStyleSingleWord(this string str)
        {
            if (string.IsNullOrEmpty(str) || !char.IsUpper(str[0]))
                return false;
            for (int i = 1; i < str.Length; i++)
            {
                if (!char.IsLower(str[i]) && !char.IsDigit(str[i]))
                    return false;
            }
            return true;
        }
    }
}

using System;

namespace Ixtarex.Engine
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Whole years from birthdate to today; the year is not counted before its birthday.
        /// </summary>
        public static int GetAge(this DateTime birthdate)
        {
            DateTime today = DateTime.Today;
            int age = today.Year - birthdate.Year;
            if (birthdate.Date > today.AddYears(-age))
            {
                age--;
            }
            return age;
        }
    }
}

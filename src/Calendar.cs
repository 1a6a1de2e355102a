/*
 * Supplies the local system clock to AdManagement, which stamps and checks cache expiry with it.
 */
using System;


namespace LANDETRO.Common.UserManagement.AD
{
    public class Calendar : ICalendar
    {
        public DateTime Now()
        {
            return DateTime.Now;
        }

        public DateTime NowAddHours(int hours)
        {
            return DateTime.Now.AddHours(hours);
        }

    }
}

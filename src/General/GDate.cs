/*
 * Typed date value whose constructor drops the time of day and keeps null as null.
 */
using System;

namespace Telvovio.General
{
    public class GDate : GDbValue<DateTime>
    {
        public GDate(DateTime? a_value)
            : base(a_value?.Date)
        {
        }
    }
}

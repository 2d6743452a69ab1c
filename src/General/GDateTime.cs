/*
 * Typed date-and-time value, stored unchanged, time of day included.
 */
using System;

namespace Telvovio.General
{
    public class GDateTime : GDbValue<DateTime>
    {
        public GDateTime(DateTime? a_value)
            : base(a_value)
        {
        }
    }
}

/*
 * Describes a date range with settable start and end dates, plus a write-only Str.
 */
using System;

namespace Nordenex.UI
{
    public interface ITimeInterval
    {
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        string Str { set; }
    }

}

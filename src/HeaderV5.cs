/*
 * Holds a start and end time, in both local and UTC form, with no logic.
 */
using System;

namespace ToeAnalyzer
{
    internal class HeaderV5
    {
        public DateTime Local_start_time, Local_end_time, Utc_start_time, Utc_end_time;
    }
}

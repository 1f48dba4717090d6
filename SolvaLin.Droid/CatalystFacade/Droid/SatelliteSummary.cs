/*
 * Holds one type character with used and tracked counts, which the constructor starts at zero.
 */
using System;


namespace CatalystFacade.Droid
{
    internal class SatelliteSummary
    {
        public char Type;
        public int Used;
        public int Tracked;

        internal SatelliteSummary(char type)
        {
            Type = type;
            Used = 0;
            Tracked = 0;
        }
    }
}

using System;

namespace Elralix.Clock
{
    /// <summary>
    /// Real time in unix seconds (UTC), and the conversion of a time stored in world seconds,
    /// which the game counts from the world's start.
    /// </summary>
    public static class RealClock
    {
        /// <summary>Anything below this (2001-09-09) is taken for world seconds.</summary>
        const double FirstUnixTime = 1e9;

        public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

        /// <summary>Whether a stored time is world seconds rather than a unix time; 0 is neither.</summary>
        public static bool IsWorldTime(double t) => t > 0 && t < FirstUnixTime;

        /// <summary>The real time that lay as far before realNow as worldStart lies before worldNow.</summary>
        public static double FromWorld(double worldStart, double worldNow, double realNow)
            => realNow - (worldNow - worldStart);
    }
}

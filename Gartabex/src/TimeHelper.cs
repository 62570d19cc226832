using System;

namespace Gartabex
{
    public static class TimeHelper
    {
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Whole seconds since 1970-01-01, taking the value as it is.
        /// </summary>
        public static int ToInt(DateTime time)
        {
            return (int)(time - _epoch).TotalSeconds;
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, after converting the value to UTC.
        /// </summary>
        public static int ToUtcInt(DateTime time)
        {
            return ToInt(time.ToUniversalTime());
        }
    }
}

/*
 * The random source that the drop rolls draw from.
 */
using System;

namespace Sellerix.Common
{
    public static class CustomRandom
    {
        /// <summary>
        /// A uniform double from 0 (inclusive) to 1 (exclusive).
        /// </summary>
        public static double RandomRange() => Random.Shared.NextDouble();
    }
}

/*
 * One slot of an item's table: how many drops it gives and the weighted items it draws them from.
 */
using System.Collections.Generic;

namespace Sellerix.Probability.Common.Types
{
    public class SlotArea
    {
        /// <summary>
        /// The total quantity that the slot gives.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// The slot's candidate limit, if any.
        /// </summary>
        public DropSlotLimit DropSlotLimit { get; set; }

        /// <summary>
        /// Each item the slot can drop, with its weight.
        /// </summary>
        public List<KeyValuePair<BaseItemIdLevel, double>> ProbabilityItems { get; set; }

        /// <summary>
        /// True when DropSlotLimit has a Limit.
        /// </summary>
        public bool HasLimit => DropSlotLimit != null && DropSlotLimit.Limit.HasValue;
    }
}

/*
 * How many candidates a slot draws before it fills its count among them.
 */
namespace Sellerix.Probability.Common.Types
{
    public class DropSlotLimit
    {
        /// <summary>
        /// The number of candidates, or null for no limit.
        /// </summary>
        public int? Limit { get; set; }
    }
}

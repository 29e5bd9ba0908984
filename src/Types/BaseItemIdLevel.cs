/*
 * An item that a slot can drop, with its quantity.
 */
namespace Sellerix.Probability.Common.Types
{
    public class BaseItemIdLevel
    {
        /// <summary>
        /// The item's id; an item that has its own table is opened when drawn.
        /// </summary>
        public int BaseItemId { get; set; }

        /// <summary>
        /// The quantity, a whole number written as text.
        /// </summary>
        public string Value { get; set; }
    }
}

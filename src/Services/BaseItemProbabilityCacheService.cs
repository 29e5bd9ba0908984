/*
 * Rolls item drops from weighted slot tables held in a shared Redis-backed cache. Get looks up an
 * item's slot areas and, when a slot has a limit, draws a capped candidate list for it. It then
 * fills the slot's count by weighted draws and passes each picked item through TryOpen, which
 * rolls it again if it has its own table. Results are produced lazily, so no draws or cache reads
 * happen until the sequence is enumerated. Every draw walks cumulative weights against one random
 * value scaled to the list's total weight.
 */
using StackExchange.Redis;
using Sellerix.Common;
using Sellerix.Probability.Common.Types;
using Sellerix.Probability.RCAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellerix.Probability.RCAL.Services
{
    public static class BaseItemProbabilityCacheService
    {
        /// <summary>
        /// Passes straight to TryUpdate, where redis and newVersion swap places; count is whatever
        /// TryUpdate reports.
        /// </summary>
        public static bool UpdateCache(IDictionary<int, List<SlotArea>> dictionary, int newVersion, IDatabase redis, out int count) =>
            BaseItemProbabilityCache.Instance.TryUpdate(dictionary, redis, newVersion, out count);

        public static IEnumerable<BaseItemIdLevel> Get(int key, IDatabase redis)
        {
            // A missing key yields an empty sequence rather than failing.
            if (!BaseItemProbabilityCache.Instance.TryGet(key, out List<SlotArea> slotAreas, redis))
            {
                yield break;
            }
            foreach (SlotArea slotArea in slotAreas)
            {
                // Total weight of the whole table, needed because limited draws pick from all
                // items.
                double sum = slotArea.ProbabilityItems.Sum(x => x.Value);
                IEnumerable<BaseItemIdLevel> selectedBaseItemIdLevels = GetBaseItemIdLevels(GetLimitedProbabilityItems(slotArea, sum), slotArea);

                foreach (BaseItemIdLevel baseItemIdLevel in selectedBaseItemIdLevels.SelectMany(item => TryOpen(redis, item)))
                {
                    yield return baseItemIdLevel;
                }
            }
        }

        private static IEnumerable<BaseItemIdLevel> GetBaseItemIdLevels(IList<KeyValuePair<BaseItemIdLevel, double>> probabilityItems, SlotArea slotArea)
        {
            // Recomputed over the possibly limited list, so later draws only choose among the
            // candidates drawn for the limit.
            double sum = probabilityItems.Sum(x => x.Value);
            int currentResultsCount = 0;
            List<BaseItemIdLevel> selectedBaseItemIdLevels = new List<BaseItemIdLevel>();

            // With a limit, every drawn candidate is granted first, in draw order, until Count is
            // used up. A candidate whose capped amount is zero is dropped, and a candidate drawn
            // twice is added twice.
            if (slotArea.HasLimit)
            {
                foreach (KeyValuePair<BaseItemIdLevel, double> probabilityItem in probabilityItems)
                {
                    // Value is a quantity string, and int.Parse throws if it is not a whole
                    // number.
                    int value = int.Parse(probabilityItem.Key.Value);

                    // Caps the amount at what is still missing: with Count 5 and amounts "2" then
                    // "4", this gives 2 and then 3, reaching 5.
                    value = Math.Min(slotArea.Count - currentResultsCount, value);

                    if (value > 0)
                    {
                        selectedBaseItemIdLevels.Add(probabilityItem.Key);
                        currentResultsCount += value;
                    }
                }
            }

            // Fills any remaining count by weighted draws; the same item may be added several
            // times, each adding its capped quantity.
            while (currentResultsCount < slotArea.Count)
            {
                BaseItemIdLevel baseItemIdLevel = GetRandomElement(probabilityItems, sum);

                selectedBaseItemIdLevels.Add(baseItemIdLevel);

                int value = int.Parse(baseItemIdLevel.Value);

                value = Math.Min(slotArea.Count - currentResultsCount, value);

                currentResultsCount += value;
            }

            return selectedBaseItemIdLevels;
        }

        private static List<KeyValuePair<BaseItemIdLevel, double>> GetLimitedProbabilityItems(SlotArea slotArea, double sum)
        {
            List<KeyValuePair<BaseItemIdLevel, double>> result = new List<KeyValuePair<BaseItemIdLevel, double>>();
            // Without a limit, the full table is used as is.
            if (!slotArea.HasLimit)
            {
                return slotArea.ProbabilityItems.ToList();
            }
            // Draws Limit.Value candidates with replacement, so the same item can appear more than
            // once.
            for (int i = 0; i < slotArea.DropSlotLimit.Limit.Value; i++)
            {
                result.Add(GetRandomProbabilityItem(slotArea.ProbabilityItems, sum));
            }
            return result;
        }

        private static IEnumerable<BaseItemIdLevel> TryOpen(IDatabase redis, BaseItemIdLevel baseItemIdLevel)
        {
            // An item with its own table is a container. It is replaced by a fresh roll of that
            // table, which may in turn open further containers.
            if (BaseItemProbabilityCache.Instance.ContainsKey(baseItemIdLevel.BaseItemId, redis))
            {
                foreach (BaseItemIdLevel item in Get(baseItemIdLevel.BaseItemId, redis))
                {
                    yield return item;
                }
                yield break;
            }
            yield return baseItemIdLevel;
        }

        private static BaseItemIdLevel GetRandomElement(IList<KeyValuePair<BaseItemIdLevel, double>> keyValuePairs, double sum)
        {
            if (keyValuePairs.Count == 0)
            {
                throw new Exception("List is empty");
            }

            // Walks the running weights: with weights 1 and 3 (sum 4), a roll of 2.5 passes the
            // first (2.5 > 1, leaving 1.5) and picks the second.
            double random = RandomRange(0, sum);
            foreach (KeyValuePair<BaseItemIdLevel, double> keyvalue in keyValuePairs)
            {
                if (random <= keyvalue.Value)
                {
                    return keyvalue.Key;
                }

                random -= keyvalue.Value;
            }

            // Reached only if the roll is above the summed weights, for example by rounding; the
            // last entry is then chosen.
            return keyValuePairs[keyValuePairs.Count - 1].Key;
        }

        private static KeyValuePair<BaseItemIdLevel, double> GetRandomProbabilityItem(IList<KeyValuePair<BaseItemIdLevel, double>> keyValuePairs, double sum)
        {
            if (keyValuePairs.Count == 0)
            {
                throw new Exception("List is empty");
            }

            // Same cumulative walk as GetRandomElement, but it returns the whole pair so the
            // weight stays attached.
            double random = RandomRange(0, sum);
            foreach (KeyValuePair<BaseItemIdLevel, double> keyvalue in keyValuePairs)
            {
                if (random <= keyvalue.Value)
                {
                    return keyvalue;
                }

                random -= keyvalue.Value;
            }

            return keyValuePairs[keyValuePairs.Count - 1];
        }

        /// <summary>
        /// Maps CustomRandom.RandomRange() linearly onto the range, so 0 gives min and 1 gives max.
        /// </summary>
        private static double RandomRange(double min, double max) => CustomRandom.RandomRange() * (max - min) + min;
    }
}

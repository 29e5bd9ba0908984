/*
 * Tests of the drop rolls and the shared cache against the real Redis named by REDIS. Each test
 * starts from an empty cache.
 */
using StackExchange.Redis;
using Sellerix.Probability.Common.Types;
using Sellerix.Probability.RCAL.Models;
using Sellerix.Probability.RCAL.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Sellerix.Probability.RCAL.Tests
{
    public class BaseItemProbabilityCacheTests
    {
        /// <summary>
        /// The connection string of the Redis under test.
        /// </summary>
        private static readonly string Connection = Environment.GetEnvironmentVariable("REDIS") ?? "localhost:6379";

        /// <summary>
        /// The database that the tests use, through one connection.
        /// </summary>
        private static readonly IDatabase _redis = ConnectionMultiplexer.Connect(Connection).GetDatabase();

        /// <summary>
        /// Removes the cache's keys, so that versions start anew.
        /// </summary>
        public BaseItemProbabilityCacheTests()
        {
            // Deletes the entries hash and version string that BaseCache names for Key 2, so each
            // test starts from an empty cache. Without this, a version left by an earlier test,
            // such as 6, would make an update at version 1 return false, because TryUpdate only
            // replaces content when the new version is above the stored one.
            _redis.KeyDelete(new RedisKey[] { "BaseCache:2", "BaseCache:2:version" });
        }

        /// <summary>
        /// A slot of the given count drawing from items given as (id, value, weight).
        /// </summary>
        private static SlotArea Slot(int count, int? limit, params (int Id, string Value, double Weight)[] items) => new SlotArea
        {
            Count = count,
            DropSlotLimit = new DropSlotLimit { Limit = limit },
            ProbabilityItems = items.Select(x => new KeyValuePair<BaseItemIdLevel, double>(new BaseItemIdLevel { BaseItemId = x.Id, Value = x.Value }, x.Weight)).ToList()
        };

        /// <summary>
        /// Stores item 1's table and returns the roll of item 1.
        /// </summary>
        private List<BaseItemIdLevel> Roll(params SlotArea[] slots)
        {
            // Version 1 succeeds only because the constructor removed any stored version. The
            // assertion fails the test early if the table was not stored.
            Assert.True(BaseItemProbabilityCacheService.UpdateCache(new Dictionary<int, List<SlotArea>> { [1] = slots.ToList() }, 1, _redis, out int _));
            // ToList forces the enumeration, because Get reports its errors only when the sequence
            // is read.
            return BaseItemProbabilityCacheService.Get(1, _redis).ToList();
        }

        [Fact]
        public void UpdateCache_StoresTables()
        {
            Dictionary<int, List<SlotArea>> tables = new Dictionary<int, List<SlotArea>> { [1] = new List<SlotArea>(), [2] = new List<SlotArea>() };
            // Both tables are empty lists, yet each counts as one stored entry, so the expected
            // count is 2.
            Assert.True(BaseItemProbabilityCacheService.UpdateCache(tables, 1, _redis, out int count));
            Assert.Equal(2, count);
        }

        [Fact]
        public void Get_RollsDrops()
        {
            // A slot of count 3 with one item of weight 1 and quantity "1" is expected to give
            // item 7 three times.
            Assert.Equal(new[] { 7, 7, 7 }, Roll(Slot(3, null, (7, "1", 1))).Select(x => x.BaseItemId));
        }

        [Fact]
        public void TryGet_ReadsTablesFromAnotherConnection()
        {
            // The stored slot has a limit and a fractional weight, so the read-back below checks
            // each field through the JSON round trip.
            BaseItemProbabilityCacheService.UpdateCache(new Dictionary<int, List<SlotArea>> { [1] = new List<SlotArea> { Slot(4, 2, (7, "3", 0.5)) } }, 1, _redis, out int _);
            // A second connection shows that the table lives in Redis and not in this process.
            IDatabase other = ConnectionMultiplexer.Connect(Connection).GetDatabase();
            Assert.True(BaseItemProbabilityCache.Instance.TryGet(1, out List<SlotArea> slots, other));
            SlotArea slot = Assert.Single(slots);
            Assert.Equal(4, slot.Count);
            Assert.Equal(2, slot.DropSlotLimit.Limit);
            KeyValuePair<BaseItemIdLevel, double> item = Assert.Single(slot.ProbabilityItems);
            // A single tuple comparison checks the id, the quantity text and the weight together.
            Assert.Equal((7, "3", 0.5), (item.Key.BaseItemId, item.Key.Value, item.Value));
        }

        [Fact]
        public void UpdateCache_ReplacesOnlyForHigherVersion()
        {
            Dictionary<int, List<SlotArea>> first = new Dictionary<int, List<SlotArea>> { [1] = new List<SlotArea>() };
            Dictionary<int, List<SlotArea>> second = new Dictionary<int, List<SlotArea>> { [2] = new List<SlotArea>() };
            BaseItemProbabilityCacheService.UpdateCache(first, 5, _redis, out int _);
            // Version 5 is not above the stored 5, so the update is refused, count stays 0 and the
            // first table remains.
            Assert.False(BaseItemProbabilityCacheService.UpdateCache(second, 5, _redis, out int count));
            Assert.Equal(0, count);
            Assert.True(BaseItemProbabilityCache.Instance.ContainsKey(1, _redis));
            Assert.False(BaseItemProbabilityCache.Instance.ContainsKey(2, _redis));
            // Version 6 is above 5, so the whole hash is replaced. Key 1 disappears because the
            // transaction deletes the hash before it writes the new entries.
            Assert.True(BaseItemProbabilityCacheService.UpdateCache(second, 6, _redis, out count));
            Assert.False(BaseItemProbabilityCache.Instance.ContainsKey(1, _redis));
            Assert.True(BaseItemProbabilityCache.Instance.ContainsKey(2, _redis));
        }

        [Fact]
        public void Get_WithoutTableIsEmpty()
        {
            // Item 1 has no stored table after the constructor, so Get is expected to give an
            // empty sequence rather than throw.
            Assert.Empty(BaseItemProbabilityCacheService.Get(1, _redis));
        }

        [Fact]
        public void Get_CapsQuantitiesAtCount()
        {
            // The slot's count of 5 is filled with quantities of 2. Two drops reach only 4, below
            // 5, so the test expects three drops.
            Assert.Equal(3, Roll(Slot(5, null, (7, "2", 1))).Count);
        }

        [Fact]
        public void Get_LimitedSlotDrawsOnlyAmongCandidates()
        {
            // With a limit of 1, only one of the two equal-weight items becomes a candidate, so
            // all 20 drops share one id.
            Assert.Single(Roll(Slot(20, 1, (7, "1", 1), (8, "1", 1))).GroupBy(x => x.BaseItemId));
        }

        [Fact]
        public void Get_OpensContainersTwoLevelsDeep()
        {
            Dictionary<int, List<SlotArea>> tables = new Dictionary<int, List<SlotArea>>
            {
                [1] = new List<SlotArea> { Slot(1, null, (2, "1", 1)) },
                [2] = new List<SlotArea> { Slot(1, null, (3, "1", 1)) },
                [3] = new List<SlotArea> { Slot(2, null, (9, "1", 1)) }
            };
            BaseItemProbabilityCacheService.UpdateCache(tables, 1, _redis, out int _);
            // Item 1's slot drops item 2 and item 2's slot drops item 3, whose table gives two of
            // item 9. Only the final items are expected in the result.
            Assert.Equal(new[] { 9, 9 }, BaseItemProbabilityCacheService.Get(1, _redis).Select(x => x.BaseItemId));
        }

        [Fact]
        public void Get_NeverDrawsWeightZero()
        {
            // Over 200 drops, the item of weight 0 is never expected to appear.
            Assert.All(Roll(Slot(200, null, (7, "1", 0), (8, "1", 1))), x => Assert.Equal(8, x.BaseItemId));
        }

        [Fact]
        public void Get_ThrowsOnceEnumerated()
        {
            Dictionary<int, List<SlotArea>> tables = new Dictionary<int, List<SlotArea>>
            {
                [1] = new List<SlotArea> { Slot(1, null) },
                [2] = new List<SlotArea> { Slot(1, null, (7, "1.5", 1)) }
            };
            BaseItemProbabilityCacheService.UpdateCache(tables, 1, _redis, out int _);
            IEnumerable<BaseItemIdLevel> noItems = BaseItemProbabilityCacheService.Get(1, _redis);
            IEnumerable<BaseItemIdLevel> badValue = BaseItemProbabilityCacheService.Get(2, _redis);
            // Assert.Throws matches the exact type. A slot with no items is expected to throw a
            // plain Exception, and the quantity "1.5", which is not a whole number, a
            // FormatException.
            Assert.Throws<Exception>(() => noItems.ToList());
            Assert.Throws<FormatException>(() => badValue.ToList());
        }
    }
}

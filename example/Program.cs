/*
 * The library's example: stores the tables of a JSON file in Redis under a version, then rolls
 * one item's drops. Usage: TABLES.json VERSION ITEM_ID; Redis is taken from REDIS.
 */
using StackExchange.Redis;
using Sellerix.Probability.Common.Types;
using Sellerix.Probability.RCAL.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sellerix.Probability.RCAL.Example
{
    public static class Program
    {
        /// <summary>
        /// Prints UpdateCache's result and count, then each drop as its BaseItemId and Value.
        /// </summary>
        public static void Main(string[] args)
        {
            Dictionary<int, List<SlotArea>> tables = JsonSerializer.Deserialize<Dictionary<int, List<SlotArea>>>(File.ReadAllText(args[0]));
            IDatabase redis = ConnectionMultiplexer.Connect(Environment.GetEnvironmentVariable("REDIS") ?? "localhost:6379").GetDatabase();
            bool updated = BaseItemProbabilityCacheService.UpdateCache(tables, int.Parse(args[1]), redis, out int count);
            Console.WriteLine("updated: " + updated + ", count: " + count);
            foreach (BaseItemIdLevel drop in BaseItemProbabilityCacheService.Get(int.Parse(args[2]), redis))
            {
                Console.WriteLine(drop.BaseItemId + " " + drop.Value);
            }
        }
    }
}

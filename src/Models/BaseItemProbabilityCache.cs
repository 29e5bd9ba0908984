/*
 * Holds the one shared cache that maps an item id to its slot areas, built on BaseCache with int
 * keys; the service reaches it only through Instance.
 */
using System.Collections.Generic;
using Sellerix.Probability.Common.Types;
using Sellerix.Redis.Cache;

namespace Sellerix.Probability.RCAL.Models
{
    public class BaseItemProbabilityCache : BaseCache<int, List<SlotArea>>
    {
        #region Singleton

        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static BaseItemProbabilityCache _instance;

        #endregion

        /// <summary>
        /// Ключ системы
        /// </summary>
        protected override byte Key => 2;

        /// <summary>
        /// Синглтон
        /// </summary>
        public static BaseItemProbabilityCache Instance => _instance ?? (_instance = new BaseItemProbabilityCache());
    }
}

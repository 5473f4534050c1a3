using System;
using System.Collections.Generic;
using System.Linq;
using com.garrarel.snowstorm.versioning.census;
using com.garrarel.snowstorm.versioning.loaders;
using allalor.common.log;
using allalor.common.patterns;

namespace com.garrarel.snowstorm.versioning.census
{
    // One entry of a census: a content item and the version of it that the census lists.
    public class CensusItem
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public string CensusItemType { get; set; }
        public bool Archived { get; set; }
    }

    public class CensusCache
    {
        public readonly Dictionary<string, CensusItem> Cache = new Dictionary<string, CensusItem>();

        public IEnumerable<CensusItem> GetByCensusItemType(string censusItemType)
        {
            return Cache.Values.Where(c => c.CensusItemType == censusItemType);
        }
    }
}

namespace com.garrarel.snowstorm.versioning
{
    public static class CensusLoadingUtils
    {
        // Reads the census at path and puts each of its items into the census cache under its Id;
        // a census that can't be read or parsed leaves the cache as it was and calls back false.
        public static void Load(string path, int censusVersion, JSONLoader jsonLoader, Action<bool> callback)
        {
            List<CensusItem> items;
            try
            {
                items = jsonLoader.Load(path).ToObject<List<CensusItem>>();
            }
            catch (Exception e)
            {
                Log.Error("Failed to load census V{0} from {1} :: {2}", censusVersion, path, e.Message);
                callback(false);
                return;
            }

            Dictionary<string, CensusItem> cache = Singleton<CensusCache>.Instance.Cache;
            foreach (CensusItem item in items)
                cache[item.Id] = item;
            callback(true);
        }
    }
}

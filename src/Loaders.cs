using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using com.garrarel.snowstorm.versioning.census;
using allalor.common.log;
using Newtonsoft.Json.Linq;

namespace com.garrarel.snowstorm.versioning.loaders
{
    // Reads JSON files relative to a base path: an http(s) URL or a local folder.
    public class JSONLoader
    {
        private static readonly HttpClient Http = new HttpClient();
        private string _basepath;

        public void SetBasepath(string basepath)
        {
            _basepath = basepath;
        }

        public JToken Load(string path)
        {
            string text = _basepath.StartsWith("http://") || _basepath.StartsWith("https://")
                ? Http.GetStringAsync(_basepath.TrimEnd('/') + "/" + path).Result
                : File.ReadAllText(Path.Combine(_basepath, path));
            return JToken.Parse(text);
        }
    }

    // Loads census items on a background thread, one after another.
    public abstract class CensusItemLoader<T> where T : class
    {
        public interface ILoadingState
        {
            bool Success { get; }
            void Cancel();
        }

        private class LoadingState : ILoadingState
        {
            public volatile bool Cancelled;
            public bool Success { get; set; }

            public void Cancel()
            {
                Cancelled = true;
            }
        }

        // Returns at once. Each loaded item goes to itemLoadedCallback; an item that fails is logged
        // and makes Success false. A cancelled load stops before the next item and calls back nothing more.
        public ILoadingState Load(IEnumerable<CensusItem> items, JSONLoader jsonLoader, Action<ILoadingState> completionCallback, Action<CensusItem, T> itemLoadedCallback)
        {
            LoadingState state = new LoadingState { Success = true };
            new Thread(() =>
            {
                foreach (CensusItem item in items)
                {
                    if (state.Cancelled)
                        return;
                    try
                    {
                        T loaded = LoadItem(item, jsonLoader);
                        if (loaded != null)
                            itemLoadedCallback(item, loaded);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to load {0} V{1} :: {2}", item.Id, item.Version, e.Message);
                        state.Success = false;
                    }
                }
                if (!state.Cancelled)
                    completionCallback(state);
            }) { IsBackground = true }.Start();
            return state;
        }

        // Returns the loaded item, or null for one that is not to be loaded.
        protected abstract T LoadItem(CensusItem item, JSONLoader jsonLoader);
    }
}

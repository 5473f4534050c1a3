/*
 * Fetches the census version from the server, then loads the census and its templates through the
 * configured loaders, and reloads them when the server pushes a newer version. Callers queue
 * through RequestVersionAndLoadCensusAndTemplates; the first queued caller sends GetVersion, and
 * its reply stores VersionData and starts the load, unless the server reports its cache as Locked.
 * LoadCensusAndTemplatesImpl loads the census, picks out new or updated items and hands the
 * templates to TemplateLoader. A first load drains the queue, while a pushed reload raises
 * OnNewVersionReloadComplete instead. A HotReloadIncoming notification takes the RPC lock, and a
 * load or reload completion releases it; SetLoaders must be called before any request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.core.module.versioning.messaging;
using com.garrarel.snowstorm.rpc.attributes;
using com.garrarel.snowstorm.rpc.request;
using com.garrarel.snowstorm.template;
using com.garrarel.snowstorm.template.loaders;
using com.garrarel.snowstorm.versioning;
using com.garrarel.snowstorm.versioning.census;
using com.garrarel.snowstorm.versioning.loaders;
using allalor.common.log;
using allalor.common.patterns;

namespace com.garrarel.snowstorm.core.module.versioning
{
    public class VersioningModule : BaseModule
    {
        /// <summary>
        /// Raised after the RPC lock has been taken for an incoming hot reload.
        /// </summary>
        public event Action OnHotReloadingIncoming;
        protected virtual void RaiseHotReloadingIncoming()
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            var handler = OnHotReloadingIncoming;
            if( handler != null )
                handler();
        }

        public delegate void NewVersionPushedDelegate(int newCensusVersion);
        /// <summary>
        /// Raised only on the normal pushed-version path, just before the reload starts; the
        /// deferred-load case does not raise it.
        /// </summary>
        public event NewVersionPushedDelegate OnNewVersionPushed;
        protected virtual void RaiseNewVersionPushed(int newCensusVersion)
        {
            var handler = OnNewVersionPushed;
            if (handler != null)
                handler(newCensusVersion);
        }

        public delegate void NewVersionReloadCompleteDelegate(bool success);
        /// <summary>
        /// Raised after each reload triggered by a push; success means the loaded template count
        /// matched the non-archived template count.
        /// </summary>
        public event NewVersionReloadCompleteDelegate OnNewVersionReloadComplete;
        protected virtual void RaiseNewVersionReloadComplete(bool success)
        {
            var handler = OnNewVersionReloadComplete;
            if (handler != null)
                handler(success);
        }

        public delegate void NewOrUpdatedCensusItemsReadyDelegate(IEnumerable<CensusItem> censusItems);
        /// <summary>
        /// Receives every new or updated census item of any type, before template loading begins.
        /// </summary>
        public event NewOrUpdatedCensusItemsReadyDelegate OnNewOrUpdatedCensusItemsReady;
        protected virtual void RaiseNewOrUpdatedCensusItemsReady(IEnumerable<CensusItem> censusItems)
        {
            var handler = OnNewOrUpdatedCensusItemsReady;
            if (handler != null)
                handler(censusItems);
        }

        public bool AreLoadersSet
        {
            get { return TemplateLoader != null && JsonLoader != null; }
        }

        /// <summary>
        /// Cast from the reply's cacheLockState byte; Locked means the server is still reloading,
        /// so the first load waits for the NewVersionPushed notification.
        /// </summary>
        public enum ServerCacheLockState : byte { Locked, Invalidate, Unlocked }

        /// <summary>
        /// Callers waiting on the current GetVersion and load cycle; a non-empty list means a
        /// request is already in flight.
        /// </summary>
        protected List<QueuedLoadingState> QueuedLoadingStates = new List<QueuedLoadingState>();
        /// <summary>
        /// Null until the first GetVersion reply and again after CancelCurrentTemplateLoading;
        /// pushed notifications overwrite its version field.
        /// </summary>
        protected VersionData LastReceivedVersionData { get; set; }

        public string CdnPath
        {
            get { return LastReceivedVersionData == null ? null : LastReceivedVersionData.cdnPath; }
        }
        public int? CurrentVersion
        {
            get { return LastReceivedVersionData == null ? null : new int?(LastReceivedVersionData.version); }
        }
        /// <summary>
        /// Set only when a TemplateLoader pass succeeds, and used to skip loading a version that is
        /// already loaded; cancelling clears it.
        /// </summary>
        public int? CurrentLoadedVersion { get; protected set; }

        protected JSONLoader JsonLoader;
        protected TemplateLoader TemplateLoader;

        /// <summary>
        /// True when the last GetVersion reply was Locked; the next NewVersionPushed then does a
        /// first load instead of a reload.
        /// </summary>
        protected bool GotVersionDuringServerReload { get; set; }
        /// <summary>
        /// Token from RPCLock.Lock that must be handed back to Unlock; each new Lock overwrites it.
        /// </summary>
        private string _rpcLockToken;

        public virtual void SetLoaders(TemplateLoader templateLoader, JSONLoader jsonLoader)
        {
            if (templateLoader == null) throw new ArgumentNullException("templateLoader");
            if (jsonLoader == null) throw new ArgumentNullException("jsonLoader");

            TemplateLoader = templateLoader;
            JsonLoader = jsonLoader;
        }

        protected virtual string BuildCensusPath(int censusVersion, string censusFileName)
        {
            // Version 42 with census name "main.json" gives "versioning/V42/main.json".
            return string.Format("versioning/V{0}/{1}", censusVersion, censusFileName);
        }

        /// <summary>
        /// Takes a snapshot list from callers and skips entries that have no completion callback.
        /// </summary>
        protected static void NotifyLoadComplete(IEnumerable<QueuedLoadingState> toNotify, bool success)
        {
            foreach (var loadingState in toNotify)
            {
                if (loadingState.CompletionCallback != null)
                {
                    loadingState.CompletionCallback(success);
                }
            }
        }

        protected static void NotifyItemLoadComplete(IEnumerable<QueuedLoadingState> toNotify, CensusItem censusItem, Template template)
        {
            foreach (var loadingState in toNotify)
            {
                if (loadingState.TemplateLoadedCallback != null)
                {
                    loadingState.TemplateLoadedCallback(censusItem, template);
                }
            }
        }

        /// <summary>
        /// Old {A:1, B:2} against new {A:2, B:2, C:1} yields A and C, and items absent from the new
        /// set are not reported. ToDictionary throws if the old list repeats an Id, and the result
        /// is lazy, so the old items must be a snapshot.
        /// </summary>
        protected virtual IEnumerable<CensusItem> FilterNewAndAddedCensusItems(IEnumerable<CensusItem> oldCensusItems, IEnumerable<CensusItem> newCensusItems)
        {
            var oldVersionsById = oldCensusItems.ToDictionary(ci => ci.Id, ci => ci.Version);

            return newCensusItems.Where(item =>
            {
                int oldVersion;
                if (oldVersionsById.TryGetValue(item.Id, out oldVersion))
                    return item.Version > oldVersion;
                else
                    return true;
            });
        }

        protected void GetTemplateVersion()
        {
            // The lock is held only while a hot reload is in progress.
            var usingLock = IsRPCLocked;
            if (usingLock)
            {
                // HACK: for the time it take to get the version from server, unlock mechanism (to let auto login go through)
                // it will be re-locked when the server start sending template
                RPCLock.Unlock(_rpcLockToken);
            }

            // The reply arrives in OnGetTemplateVersion, and a failure arrives in
            // OnGetTemplateException.
            RPC(RequestInfo.OnlineOnly("GetVersion"));

            // HACK: restore lock to avoid auto-login
            if( usingLock )
                _rpcLockToken = RPCLock.Lock();
        }

        [ResponseAttribute("GetVersion")]
        protected virtual void OnGetTemplateVersion(VersionData serverVersionInfo)
        {
            // Stored first because CdnPath and BuildCensusPath both read it during the load.
            LastReceivedVersionData = serverVersionInfo;

            var serverVersionLockState = (ServerCacheLockState)serverVersionInfo.cacheLockState;
            GotVersionDuringServerReload = serverVersionLockState == ServerCacheLockState.Locked;

            // The base path is set before any load, so census and template JSON are fetched from
            // the CDN named in this reply.
            JsonLoader.SetBasepath(CdnPath);

            if( !GotVersionDuringServerReload )
            {
                // Load now
                LoadTemplates(serverVersionInfo.version);
            }
            // else: special case for servers that are reloading their templates (see NewVersionPushed notification)
        }

        [ExceptionHandlerAttribute("GetVersion")]
        protected virtual void OnGetTemplateException(AppException exception)
        {
            Log.Fatal("Failed to request template version # from server :: {0}", exception);
            // The whole queue fails together, because every waiting caller depends on this single
            // GetVersion request.
            // Emptied before notifying, so a callback's new request is queued and served.
            var toNotify = QueuedLoadingStates.ToList();
            QueuedLoadingStates.Clear();
            NotifyLoadComplete(toNotify, false);
        }

        [NotificationAttribute("HotReloadIncoming")]
        protected virtual void OnHotReloadIncomingNotification()
        {
            // Held through the coming reload and released in OnTemplateReloadComplete, or in
            // OnTemplateLoadComplete for the deferred first load.
            _rpcLockToken = RPCLock.Lock();

            RaiseHotReloadingIncoming();
        }

        [NotificationAttribute("NewVersionPushed")]
        protected virtual void OnNewVersionPushedNotification(int newCensusVersion)
        {
            // LastReceivedVersionData is null before the first GetVersion reply and after
            // CancelCurrentTemplateLoading: the pending or a new GetVersion reply loads the pushed version.
            if (LastReceivedVersionData == null)
            {
                // A non-empty queue means a GetVersion reply is pending and will carry the current
                // version, so a new request is sent only when nothing is queued.
                if (QueuedLoadingStates.Count == 0)
                    GetTemplateVersion();
                return;
            }
            // Keeps CurrentVersion in step with the push.
            LastReceivedVersionData.version = newCensusVersion;

            if (GotVersionDuringServerReload)
            {
                // SPECIAL CASE: Server was reloading templates while a new census was pushed. The "normal" 
                // notification about this will be ignored because it was probably received before the server
                // sent us the current censusVersion, so redo it now
                GotVersionDuringServerReload = false;
                // Uses LoadTemplates so that the callers queued during the deferred first load are
                // notified and the lock is released only if it is held.
                LoadTemplates(newCensusVersion);
            }
            else
            {
                RaiseNewVersionPushed(newCensusVersion);
                ReloadTemplates(newCensusVersion);
            }
        }

        protected virtual void LoadTemplates(int censusVersion)
        {
            // The lambda reads QueuedLoadingStates when each item finishes, so callers queued
            // mid-load also get per-item callbacks.
            Action<CensusItem, Template> itemLoadCallback = (censusItem, template) => NotifyItemLoadComplete(QueuedLoadingStates, censusItem, template);
            LoadCensusAndTemplatesImpl(censusVersion, OnTemplateLoadComplete, itemLoadCallback);
        }

        protected virtual void ReloadTemplates(int censusVersion)
        {
            // Has no per-item callback and leaves queued callers untouched; completion goes only
            // to OnTemplateReloadComplete.
            LoadCensusAndTemplatesImpl(censusVersion, OnTemplateReloadComplete);
        }

        protected virtual void LoadCensusAndTemplatesImpl(int censusVersion, Action<bool> completionCallback, Action<CensusItem, Template> itemLoadCallback = null)
        {
            Log.Error("Maudit caliss :: {0} == {1}", CurrentLoadedVersion, censusVersion);
            // A version already loaded reports success at once without touching any cache; a null
            // CurrentLoadedVersion never matches.
            if (CurrentLoadedVersion == censusVersion)
            {
                Log.Error("Skipping reload");

                completionCallback(true);
                return;
            }

            var censusCache = Singleton<CensusCache>.Instance;
            // Copied before the load so it can be compared with the cache contents afterwards.
            var oldCensusItems = new List<CensusItem>(censusCache.Cache.Values);

            // Reads censusName from the last reply, so LastReceivedVersionData must be non-null at
            // this point.
            CensusLoadingUtils.Load(BuildCensusPath(censusVersion, LastReceivedVersionData.censusName),
                                    censusVersion,
                                    JsonLoader,
                                    (censusLoadSuccess) =>
                                    {
                                        if (!censusLoadSuccess)
                                        {
                                            completionCallback(false);
                                            return;
                                        }

                                        // Materialised once because the filter is lazy and its
                                        // result is used twice below.
                                        var itemsToLoad = FilterNewAndAddedCensusItems(oldCensusItems, censusCache.Cache.Values).ToList();

                                        // Only TEMPLATE items go to TemplateLoader; items of other
                                        // types are reported only through the event.
                                        var templatesToLoad = itemsToLoad.Where(ci => ci.CensusItemType == "TEMPLATE");
                                        RaiseNewOrUpdatedCensusItemsReady(itemsToLoad);

                                        // The handle is kept so that CancelCurrentTemplateLoading
                                        // can stop this load.
                                        CurrentLoadingState = TemplateLoader.Load(templatesToLoad, JsonLoader, loadState =>
                                        {
                                            if (loadState.Success)
                                            {
                                                // Set only on success, so a failed load of the same
                                                // version is attempted again later.
                                                CurrentLoadedVersion = censusVersion;
                                            }

                                            // Success is judged by counts: with 10 non-archived
                                            // census templates and 9 cached templates, completion
                                            // gets false even if loadState.Success is true.
                                            var templatesCount = Singleton<CensusCache>.Instance.GetByCensusItemType("TEMPLATE").Count(c => !c.Archived);
                                            var loadedTemplatesCount = Singleton<TemplateManager>.Instance.TemplateCache.Cache.Count;
                                            completionCallback(templatesCount == loadedTemplatesCount);

                                            CurrentLoadingState = null;
                                        }, (censusItem, template) =>
                                        {
                                            if (itemLoadCallback != null) itemLoadCallback(censusItem, template);
                                        });
                                    });
        }

        public CensusItemLoader<Template>.ILoadingState CurrentLoadingState { get; private set; }

        /// <summary>
        /// Resets the version state, so the next request does a full GetVersion and load.
        /// </summary>
        public void CancelCurrentTemplateLoading()
        {
            if (CurrentLoadingState != null)
            {
                CurrentLoadingState.Cancel();
                CurrentLoadingState = null;
            }

            CurrentLoadedVersion = null;
            LastReceivedVersionData = null;

            // Census template entries whose template never loaded are removed, so the next load's
            // diff treats them as new and loads them.
            var templates = Singleton<CensusCache>.Instance.GetByCensusItemType("TEMPLATE").Select(t => t.Id);
            foreach(var templateId in templates)
            {
                if( !Singleton<TemplateManager>.Instance.TemplateCache.Cache.ContainsKey(templateId) )
                {
                    Singleton<CensusCache>.Instance.Cache.Remove(templateId);
                }
            }

            // Queued callers are dropped without being notified.
            QueuedLoadingStates.Clear();
        }

        protected virtual void OnTemplateLoadComplete(bool success)
        {
            // Copied and cleared before notifying, so a callback that queues again makes the count
            // 1 and starts a fresh GetVersion.
            var toNotify = QueuedLoadingStates.ToList();
            QueuedLoadingStates.Clear();
            NotifyLoadComplete(toNotify, success);

            // The lock is held only if a hot reload took it.
            if( IsRPCLocked )
                RPCLock.Unlock(_rpcLockToken);
        }

        protected virtual void OnTemplateReloadComplete(bool success)
        {
            if (!success)
            {
                Log.Fatal("Template reloading failed, game is now probably in an unrecoverable state!");
            }

            RaiseNewVersionReloadComplete(success);

            // Releases the lock that OnHotReloadIncomingNotification took.
            RPCLock.Unlock(_rpcLockToken);
        }

        // 1. Request version # from Version module
        // 2. Deserialize the census from the specified version number
        // 3. Notify when ready through 'completionCallback'
        public virtual void RequestVersionAndLoadCensusAndTemplates(Action<bool> completionCallback, Action<CensusItem, Template> templateLoadedCallback = null)
        {
            // Both checks run before queuing, so a failed call leaves no entry behind.
            if (TemplateLoader == null) throw new InvalidOperationException("'templateLoader' not set, 'SetLoaders' needs to be called before this.");
            if (JsonLoader == null) throw new InvalidOperationException("'jsonLoader' not set, 'SetLoaders' needs to be called before this.");

            // Wait until we received the version # before continuing
            var loadingState = new QueuedLoadingState { CompletionCallback = completionCallback, TemplateLoadedCallback = templateLoadedCallback };
            QueuedLoadingStates.Add(loadingState);

            // Only the first waiting caller sends GetVersion; later callers are notified from
            // OnTemplateLoadComplete or OnGetTemplateException.
            if (QueuedLoadingStates.Count == 1)
            {
                GetTemplateVersion(); // NOTE: If there is already a request in progress, it will automatically include the request callback when it's finished
            }
        }

        /// <summary>
        /// One waiting caller's callbacks: the per-template callback is optional and the completion
        /// callback receives the overall result.
        /// </summary>
        protected class QueuedLoadingState
        {
            public Action<bool> CompletionCallback;
            public Action<CensusItem, Template> TemplateLoadedCallback;
        }
    }
}

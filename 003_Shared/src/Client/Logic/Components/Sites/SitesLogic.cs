/*
 * Keeps one SiteLogic per site id, reconciles that set against each batch of site statuses, and
 * reports combined connection and app-source state. SynchronizeSitesAsync is the main path: when
 * the sites changed, it first removes stale SiteLogics and adds new ones, then runs Process on the
 * thread pool for the sites that need it, then updates Status and the all-sites-down timer. Each
 * SiteLogic's app source raises OnSourceChanged, which sets a flag under a lock on _siteLogics.
 * AppSourceProvidersChanged reads and clears that flag under the same lock. If every site stays
 * unreachable for over a minute, OnAllSitesUnavailableAsync is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Types = Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Sites;

public class SitesLogic : IClientAppSourcesProvider, IAsyncDisposable
{
    /// <summary>
    /// Keyed by site id; also the lock object guarding _appSourceChanged and _appSourceCount.
    /// </summary>
    private readonly Dictionary<string, SiteLogic> _siteLogics;
    private readonly TimeProvider _timeProvider;
    private IGatewayLogicFactory                             _gatewayLogicFactory;
    /// <summary>
    /// Replaced wholesale by UpdateSiteUuids and read when unreachable site names are turned into
    /// identifiers.
    /// </summary>
    private Dictionary<string, string> _siteNameToUuid;
    private bool        _appSourceChanged;
    /// <summary>
    /// Site count at the last report; a different count forces a report even when no source raised
    /// a change.
    /// </summary>
    private int         _appSourceCount;
    /// <summary>
    /// Set when all sites first look unreachable and cleared once the event fires or any site
    /// becomes reachable.
    /// </summary>
    private DateTimeOffset? _allSitesDownTimeStamp;

    public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, TimeProvider? timeProvider = null)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        // Falls back to the system clock when none is given.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Starts with a handler that just returns false.
        OnAllSitesUnavailableAsync = () => Task.FromResult(false);
        _siteLogics = new Dictionary<string, SiteLogic>();
        _siteNameToUuid = new Dictionary<string, string>();
    }

    public LogicStatus Status { get; private set; }

    public event Func<Task<bool>> OnAllSitesUnavailableAsync;

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        // Returns None when no site is connected, which includes having no sites at all.
        var connectedCount = _siteLogics.Values.Count(logic => logic.IsConnected);
        if (connectedCount == 0)
            return SessionLogic.ConnectedSitesStatus.None;
        return connectedCount == _siteLogics.Values.Count
           ? SessionLogic.ConnectedSitesStatus.All
           : SessionLogic.ConnectedSitesStatus.Partially;
    }

    public List<Vpn.Site> GetSites()
    {
        return _siteLogics
              .Select(pair => pair.Value).Select(siteLogic => new Vpn.Site(siteLogic.SiteReference)
                                                              {
                                                                  Connected
                                                                      = siteLogic
                                                                         .IsConnected,
                                                                  Unreachable
                                                                      = siteLogic
                                                                         .Unreachable,
                                                                  TrafficMode
                                                                      = siteLogic
                                                                         .TrafficMode
                                                              })
                          .ToList();
    }

    public bool AppSourceProvidersChanged(
        out IEnumerable<IClientAppSourceProvider> sources)
    {
        lock (_siteLogics)
        {
            // For example, if the count was 2 and a site was added, 3 differs from 2, so this
            // returns true without any OnSourceChanged call.
            if (_appSourceChanged is false && _appSourceCount == _siteLogics.Count)
            {
                sources = null;
                return false;
            }

            // The Select is deferred, so the sources are read from the dictionary when the caller
            // enumerates them, not here.
            sources = _siteLogics.Values.Select(logic => logic.ClientAppSource);
            _appSourceCount =  _siteLogics.Count;
            _appSourceChanged = false;
            return true;
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _allSitesDownTimeStamp = null;
        // Also resets each site's staleness, not only the shared timer.
        foreach (var siteLogic in _siteLogics.Values) siteLogic.ResetStaleness();
    }

    public async Task SynchronizeSitesAsync(Types.Sites? sites,
                                     bool         hasChanged  , Time currentTime)
    {
        // Status goes back to Idle only below, when every site is connected; otherwise it stays
        // Working.
        Status = LogicStatus.Working;
        if (hasChanged)
        {
            UpdateSites(sites);
        }

        // Runs even when hasChanged is false; null sites give null statuses, which
        // ProcessSitesAsync logs and skips.
        await ProcessSitesAsync(currentTime, sites?.Statuses).ConfigureAwait(false);

        if (AreAllSiteLogicsIdle())
        {
            Status = LogicStatus.Idle;
        }

        if (AreAllSitesUnreachable() && _siteLogics.Count > 0)
        {
            // The first unreachable pass only records the time. For example, stamp t=0: a pass at
            // t=60s gives exactly 1.0 minutes, which is not over 1, so nothing fires; a pass at
            // t=70s gives about 1.17 and fires.
            _allSitesDownTimeStamp ??= _timeProvider.GetUtcNow();
            if ((_timeProvider.GetUtcNow() - _allSitesDownTimeStamp.Value).TotalMinutes > 1)
            {
                // Cleared before raising, so a lasting outage restarts the minute and fires again
                // only after another full minute.
                _allSitesDownTimeStamp = null;
                await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
            }
        }
        else if (_allSitesDownTimeStamp != null)
        {
            _allSitesDownTimeStamp = null;
        }
    }

    public void UpdateSiteUuids(IEnumerable<EntitlementToken> tokens)
    {
        // Tokens with an empty name or id are dropped; ToDictionary throws ArgumentException if
        // two tokens share a name.
        _siteNameToUuid = tokens.Where(t => !string.IsNullOrEmpty(t.SiteInfo.Name) && !string.IsNullOrEmpty(t.SiteInfo.Id)).ToDictionary(t => t.SiteInfo.Name, t => t.SiteInfo.Id);
    }

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        // Names with no known uuid, and null names, get a null uuid.
        var unreachableIdentifiers = unreachableSites.Select(name =>
            new Types.SiteIdentifier(name, name is not null && _siteNameToUuid.TryGetValue(name, out var uuid)
                ? uuid
                : null)).ToList();

        foreach (var fallbackName in fallbackSites)
        {
            // Fallback names that are not keys in _siteLogics are ignored; each found site gets
            // the whole unreachable list.
            if (_siteLogics.TryGetValue(fallbackName, out var siteLogic))
                siteLogic.NotifySitesUnreachableUpdated(unreachableIdentifiers);
        }
    }

    private void ClientAppSourceChanged(string id)
    {
        // Taken so that setting the flag cannot interleave with AppSourceProvidersChanged reading
        // and clearing it.
        lock (_siteLogics)
        {
            Log.Debug(id.CreateCallerLog("AppSource updated"));
            _appSourceChanged = true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Log.Debug($"Dispose all {_siteLogics.Count} siteLogics");

        // Each site is disposed on its own thread-pool task, and all are awaited together before
        // the dictionary is cleared.
        await WaitForTasksAsync(_siteLogics.Select(siteLogic => Task.Run(() =>
                                                                         {
                                                                             siteLogic.Value.Dispose();
                                                                         }))
                                           .ToList()).ConfigureAwait(false);
        _siteLogics.Clear();
    }

    private void UpdateSites(Types.Sites? sites)
    {
        // Null sites or statuses give null ids; FindDeletedSiteLogics then returns nothing and
        // FindNewSites returns empty, so the set is left unchanged.
        var siteIds = sites?.Statuses?.Keys.ToList();

        // Removals run before additions. For example, existing {A,B} with statuses {B,C} removes A
        // and then adds C.
        var deletedSiteLogics = FindDeletedSiteLogics(siteIds);
        foreach (var siteId in deletedSiteLogics)
        {
            if (_siteLogics.ContainsKey(siteId))
            {
                Log.Info(
                    $"Removing Site '{siteId}' as it doesn't exist anymore.");
                RemoveSiteLogic(siteId);
            }
        }

        var newSites = FindNewSites(siteIds);
        foreach (var siteId in newSites)
        {
            Log.Debug($"Add sitelogic with id '{siteId}'");
            _siteLogics[siteId] = CreateSiteLogic(siteId);
        }
    }

    private SiteLogic CreateSiteLogic(string siteId)
    {
        var siteLogic = new SiteLogic(siteId, _gatewayLogicFactory, _timeProvider);
        // The subscription is how this site's source changes reach the shared change flag.
        siteLogic.ClientAppSource.OnSourceChanged +=  ClientAppSourceChanged;

        return siteLogic;
    }

    private void RemoveSiteLogic(string siteId)
    {
        // Unsubscribed before disposing, so events from this SiteLogic no longer reach this
        // object.
        _siteLogics[siteId].ClientAppSource.OnSourceChanged -=  ClientAppSourceChanged;
        _siteLogics[siteId].Dispose();
        _siteLogics.Remove(siteId);
    }

    private async Task ProcessSitesAsync(Time currentTime,
                                  IReadOnlyDictionary<string, SiteStatus>? siteStatuses)
    {
        if (siteStatuses == null)
        {
            Log.Warn("Site statuses is null. Cannot process sites.");
            return;
        }

        var tasks = new List<Task>();
        foreach (var siteLogicPair in _siteLogics)
        {
            var siteLogic = siteLogicPair.Value;
            var siteId    = siteLogic.SiteReference.SiteId;

            if (siteStatuses.TryGetValue(siteId, out var siteStatus) is false)
            {
                Log.Debug(
                    $"Site {siteId} is not found in the statuses. Skipping it.");
                continue;
            }

            // A site that is Up and has no pending update is left alone; every other listed site
            // gets processed.
            if (siteLogic.NeedsUpdate is false && siteStatus.SiteState == SiteState.Up)
                continue;

            // Process runs concurrently for all selected sites, so SiteLogic.Process calls on
            // different sites may overlap.
            tasks.Add(Task.Run(() =>
                               {
                                   siteLogic.Process(siteStatus, currentTime);
                               }));
        }

        await WaitForTasksAsync(tasks).ConfigureAwait(false);
    }

    private static async Task WaitForTasksAsync(List<Task> tasks)
    {
        try
        {
            await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
        }
        catch (AggregateException e)
        {
            // The exception is logged with its first inner exception's type, message and stack
            // trace and is not rethrown.
            Log.Error($"AggregateException of type '{e.InnerException?.GetType()}' " +
                      $"with message '{e.InnerException?.Message}' and stacktrace '{e.InnerException?.StackTrace}']");
        }
    }

    private bool AreAllSiteLogicsIdle()
    {
        // Uses IsConnected as the idle test; with no sites, All returns true.
        return _siteLogics.Values.All(siteLogic => siteLogic.IsConnected);
    }

    private bool AreAllSitesUnreachable()
    {
        return _siteLogics.Values.All(siteLogic => siteLogic.Unreachable);
    }

    private IEnumerable<string> FindNewSites(IList<string>? siteIds)
    {
        return siteIds?.Where(siteId => _siteLogics.ContainsKey(siteId) is false).ToList() ?? [];
    }

    private IEnumerable<string> FindDeletedSiteLogics(ICollection<string>? siteIds)
    {
        return _siteLogics.Select(sitePair => sitePair.Value)
                          .Select(siteLogic => siteLogic.SiteReference.SiteId)
                          .Where(siteId => siteIds?.Contains(siteId) is false)
                          .ToList();
    }
}

/*
 * Picks which of several session logics to connect through by probing controller reachability and
 * retrying across profiles. The async selector makes an initial pick and then loops. A reachable
 * session is returned. An unreachable one is stamped with the failure time and the current round's
 * retry id, then replaced by a weighted pick among sessions not yet tried this round. An
 * undetermined result is treated as a client network problem that earns the same session one more
 * try. Between attempts it waits with a growing back-off, which a network-change notification cuts
 * short and resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Extensions;

public static class SessionSelectionExtensions
{
    /// <summary>
    /// Minimum age, in seconds, of a session's last failure before it may be reused as the initial
    /// pick.
    /// </summary>
    private static int MINIMUM_SECONDS_BETWEEN_RETRIES = 60;

    /// <summary>
    /// Overload that subscribes to real network-change events through NetworkChangeSubscription.
    /// </summary>
    public static async Task<ISessionLogic?> SelectSessionLogicAsync(
        this IReadOnlyCollection<ISessionLogic> sessionLogics,
        DateTimeOffset timeNow,
        CancellationToken cancellationToken)
    {
        return await SelectSessionLogicAsync(sessionLogics, timeNow,
            action => new NetworkChangeSubscription(action), cancellationToken);
    }

    /// <summary>
    /// Returns null only for an empty collection, and returns a lone session without any
    /// reachability check. Otherwise it loops until a session reports its controller reachable or
    /// the token is cancelled.
    /// </summary>
    public static async Task<ISessionLogic?> SelectSessionLogicAsync(
        this IReadOnlyCollection<ISessionLogic> sessionLogics,
        DateTimeOffset timeNow,
        Func<Action, INetworkChangeSubscription> networkChangeSubscriptionFactory,
        CancellationToken cancellationToken)
    {
        if (sessionLogics.Count == 0)
        {
            return null;
        }

        if (sessionLogics.Count == 1)
        {
            return sessionLogics.First();
        }

        var random = new Random();

        // The initial pick prefers a suspended session with positive weight whose last failure is
        // more than 60 seconds before timeNow. Otherwise it falls back to a weighted pick with no
        // round exclusion.
        var selectedSessionLogic = sessionLogics
                                       .FirstOrDefault(x =>
                                           (timeNow - x.UnavailableAt).TotalSeconds >
                                           MINIMUM_SECONDS_BETWEEN_RETRIES &&
                                           x.Profile?.Grouping?.Weight > 0 &&
                                           x.IsSuspended)
                                   ?? sessionLogics.SelectSessionLogicOnWeight(random);

        // Attempt counter driving the back-off; the network-change callback resets it to zero so
        // the short delays start over.
        var i = 0;
        // Held in a StrongBox so the callback and the loop share one slot, which the loop replaces
        // after each signal. Continuations run asynchronously so completing it from the callback
        // does not run the loop inline on the notifying thread.
        StrongBox<TaskCompletionSource<bool>> networkChangeSignal =
            new(new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        var networkChangeSubscription = networkChangeSubscriptionFactory(() =>
        {
            i = 0;
            networkChangeSignal.Value?.TrySetResult(true);
        });

        // Set after an undetermined reachability result, so the next definite failure is handled
        // as the network recovering rather than as the session failing.
        var sentNetworkChangeMessage = false;
        // Identifies the current retry round; the weighted pick skips sessions tagged with it
        // until every session has failed in this round.
        Guid retryGuid = Guid.NewGuid();

        try
        {
            while (true)
            {
                bool? isReachable = null;

                if (selectedSessionLogic != null)
                {
                    isReachable =
                        await selectedSessionLogic.IsControllerReachable(cancellationToken);
                }

                if (isReachable == true)
                {
                    return selectedSessionLogic;
                }

                // Reached on false or null. The failure time steers the weighted pick toward other
                // sessions, and the tag excludes this one for the rest of the round.
                selectedSessionLogic?.UnavailableAt = DateTimeOffset.UtcNow;
                selectedSessionLogic?.RetryGuid = retryGuid;

                // Delay is zero for the first Count+1 attempts, then grows by one second per
                // attempt up to 30. With three sessions, i = 4 waits 1 s and i = 33 or later waits
                // 30 s.
                var delay = Task.Delay(Math.Min(Math.Max(0, i - sessionLogics.Count), 30) * 1000,
                    cancellationToken);

                var networkChangeTask =
                    networkChangeSignal.Value?.Task ?? Task.CompletedTask;
                // A network change ends the wait early and needs a fresh TaskCompletionSource; the
                // completed one would otherwise end every later wait at once.
                if (await Task.WhenAny(delay, networkChangeTask) == networkChangeTask)
                {
                    networkChangeSignal.Value = new TaskCompletionSource<bool>(TaskCreationOptions
                        .RunContinuationsAsynchronously);
                }
                else
                {
                    // A cancelled Task.Delay wins WhenAny without throwing, so cancellation is
                    // raised here.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (isReachable == false)
                {
                    if (sentNetworkChangeMessage)
                    {
                        // The same session is kept for the next attempt instead of being replaced.
                        sentNetworkChangeMessage = false;
                        // This should cause the unreachable profile to get a retry without delay.
                        if (selectedSessionLogic != null)
                        {
                            selectedSessionLogic.UnavailableAt = DateTimeOffset.MinValue;
                        }

                        Log.Info(
                            @"Network seems recovered. Will give the current profile one more chance.");
                    }
                    else
                    {
                        Log.Info("Failed to connect to profile: " + selectedSessionLogic?.Profile?.Name);

                        // Once every session carries this round's id the round is exhausted, and a
                        // new id makes all of them selectable again.
                        if (sessionLogics.All(s => s.RetryGuid == retryGuid))
                        {
                            Log.Info("All profiles have failed, retrying again.");
                            retryGuid = Guid.NewGuid();
                        }

                        // With the current id, sessions already tried this round are excluded,
                        // including the one that just failed.
                        selectedSessionLogic =
                            sessionLogics.SelectSessionLogicOnWeight(random, retryGuid);
                    }
                }
                else
                {
                    // Wait for the controller to become reachable before retrying,
                    // in case of the controller being unavailable.
                    // Otherwise, something is up with the client's network connection.
                    sentNetworkChangeMessage = true;
                }

                i++;
            }
        }
        finally
        {
            // Unsubscribes on every exit, whether a session is returned or cancellation
            // propagates.
            networkChangeSubscription.Dispose();
        }
    }

    /// <summary>
    /// Chooses among sessions that have a profile grouping and, when retryGuid is given, are not
    /// tagged with it.
    /// </summary>
    public static ISessionLogic? SelectSessionLogicOnWeight(
        this IReadOnlyCollection<ISessionLogic> sessionLogics,
        Random random,
        Guid? retryGuid = null)
    {
        var selectableSessionLogics = sessionLogics
            .Where(x => x.Profile?.Grouping != null &&
                        (retryGuid == null || x.RetryGuid != retryGuid)).ToList();

        // With nothing selectable, whether from missing groupings or every session carrying
        // retryGuid, the first session of the full collection is returned, or null if it is empty.
        if (selectableSessionLogics.Count == 0)
        {
            var sessionLogicProfileNames = string.Join(", ", sessionLogics.Select(x => x.Profile?.Name));
            Log.Info($"All profiles ({sessionLogicProfileNames}) are missing profile grouping. Selecting first.");
            return sessionLogics.FirstOrDefault();
        }

        if (selectableSessionLogics.Count != sessionLogics.Count)
        {
            // Sessions left out are identified by matching profile ExtractedId against the
            // selectable ones.
            var faultyProfiles = sessionLogics
                                 .ExceptBy(selectableSessionLogics.Select(x => x.Profile?.ExtractedId),
                                     x => x.Profile?.ExtractedId)
                                 .Select(x => x.Profile?.Name);
            Log.Warn($"Some profiles ({faultyProfiles.ToArrayString()}) are missing profile grouping. Disregarding.");
        }

        // Only sessions sharing the earliest UnavailableAt compete. Sessions whose last failure is
        // oldest, including ones reset to MinValue, therefore go before recently failed ones.
        var selected = selectableSessionLogics.MinBy(x => x.UnavailableAt);
        var candidates = selectableSessionLogics
            .Where(x => x.UnavailableAt.Equals(selected?.UnavailableAt))
            .ToList();

        // Missing weights count as zero.
        var totalWeight = candidates.Sum(x => x.Profile?.Grouping?.Weight ?? 0);
        if (totalWeight == 0)
        {
            var totalProfileNames = string.Join(", ", candidates.Select(x => x.Profile?.Name));
            Log.Info($"All selectable profiles ({totalProfileNames}) have zero weight. Selecting randomly.");
            return candidates.OrderBy(x => random.Next()).First();
        }

        // Draws r in [0, totalWeight) and walks the candidates, subtracting weights until r falls
        // inside one. For weights 2 and 3, r = 3 skips the first (3 ≥ 2, r becomes 1) and picks
        // the second (1 < 3).
        var randomWeighted = random.NextInt64(0, totalWeight);
        foreach (var candidate in candidates)
        {
            if (randomWeighted < (candidate.Profile?.Grouping?.Weight ?? 0))
            {
                selected = candidate;
                break;
            }

            randomWeighted -= candidate.Profile?.Grouping?.Weight ?? 0;
        }

        return selected;
    }
}

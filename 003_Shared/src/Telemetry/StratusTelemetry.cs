/*
 * Holds the process-wide activity source and meter, both named "client-service", and helpers that
 * run synchronous, async and HTTP work inside activities. Each new activity takes its metadata
 * from whatever activity was current when it started: the profile id as a custom property, and the
 * profile name, signin id and (optionally) signin provider name as tags. Failures are recorded and
 * then rethrown. Exceptions the caller marks as expected get an Ok status or none. Any other
 * exception sets an Error status, using its sanitized message or "<operation> failed".
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Shared.Telemetry;

using System;
using System.Threading.Tasks;

public static class StratusTelemetry
{
    public const string Name = "client-service";
    public const string ProfileIdTagKey = "evsatix.profile.id";
    public const string ProfileNameTagKey = "evsatix.profile.name";
    public const string SigninIdTagKey = "evsatix.signin.id";
    public const string SigninIdHeaderName = "evsatix-signin-id";
    public const string ProfileIdActivityPropertyKey = "evsatix.profile.id";
    private const int MaxStatusDescriptionLength = 200;
    public static readonly ActivitySource ActivitySource = new(Name);
    public static readonly Meter Meter = new(Name);

    public static Activity? StartActivityWithCurrentMetadata(
        string name,
        ActivityKind kind = ActivityKind.Internal,
        bool copySigninProviderTags = true)
    {
        // Capture BEFORE StartActivity sets the new activity as Current
        var parentActivity = Activity.Current;
        // ActivitySource.StartActivity returns null when no listener samples this source; callers
        // then get null and no metadata is copied.
        var activity = ActivitySource.StartActivity(name, kind);
        if (activity is null)
        {
            return null;
        }

        CopyCurrentMetadata(parentActivity, activity, copySigninProviderTags);
        return activity;
    }

    private static void CopyCurrentMetadata(
        Activity? source,
        Activity target,
        bool copySigninProviderTags = true)
    {
        // The profile id travels as a custom property rather than a tag, and only a string value
        // is copied. RunHttpClientActivityAsync checks this same property to decide whether to
        // trace.
        if (source?.GetCustomProperty(ProfileIdActivityPropertyKey) is string profileId)
        {
            target.SetCustomProperty(ProfileIdActivityPropertyKey, profileId);
        }

        CopyTag(source, target, ProfileNameTagKey);
        CopyTag(source, target, SigninIdTagKey);
        if (copySigninProviderTags)
        {
            CopyTag(source, target, "evsatix.signin.provider.name");
        }
    }

    /// <summary>
    /// The activity is disposed by the using declaration after the action runs or throws. No
    /// expected-exception filter is passed, so every exception marks the activity as Error before
    /// it is rethrown.
    /// </summary>
    public static T RunActivityWithCurrentMetadata<T>(
        string name,
        Func<T> action,
        ActivityKind kind = ActivityKind.Internal,
        bool copySigninProviderTags = true)
    {
        using var activity = StartActivityWithCurrentMetadata(name, kind, copySigninProviderTags);
        try
        {
            var result = action();
            activity?.SetStatus(ActivityStatusCode.Ok);
            return result;
        }
        catch (Exception ex)
        {
            SetExceptionStatus(activity, ex);
            throw;
        }
    }

    /// <summary>
    /// With no parent, the action runs with no activity at all. Otherwise the parent is made
    /// current while the child is started and the action runs, and the previous current activity is
    /// restored in the finally block.
    /// </summary>
    public static async Task<T> RunChildActivityAsync<T>(
        Activity? parentActivity,
        Func<ActivityContext, Activity?> startActivity,
        Func<Task<T>> action,
        Action<Activity>? configureActivity = null,
        Func<Exception, bool>? isExpectedException = null,
        bool nullResultSetsError = false)
    {
        if (parentActivity is null)
        {
            return await action().ConfigureAwait(false);
        }

        var previousActivity = Activity.Current;
        Activity.Current = parentActivity;
        Activity? activity = null;
        try
        {
            activity = startActivity(parentActivity.Context);
            if (activity is null)
            {
                // A null child still runs the action, just without tracing.
                return await action().ConfigureAwait(false);
            }

            configureActivity?.Invoke(activity);
            var result = await action().ConfigureAwait(false);
            // For example, a Task<string?> action that yields null is marked Error with "Received
            // empty result.". A value-type T is never null here.
            if (nullResultSetsError && result is null)
            {
                activity.SetStatus(ActivityStatusCode.Error, "Received empty result.");
            }
            else
            {
                activity.SetStatus(ActivityStatusCode.Ok);
            }

            return result;
        }
        catch (Exception ex)
        {
            // If startActivity itself threw, activity is still null and SetExceptionStatus returns
            // without doing anything.
            SetExceptionStatus(activity, ex, isExpectedException);
            throw;
        }
        finally
        {
            activity?.Dispose();
            Activity.Current = previousActivity;
        }
    }

    public static async Task<T> RunHttpClientActivityAsync<T>(
        string method,
        string path,
        Func<Activity?, Task<T>> action,
        Func<Exception, int?>? getStatusCode = null,
        Func<Exception, bool>? isExpectedException = null)
    {
        // Only emit HTTP client traces scoped to a known profile
        if (Activity.Current?.GetCustomProperty(ProfileIdActivityPropertyKey) is not string)
        {
            return await action(null).ConfigureAwait(false);
        }

        using var activity = StartActivityWithCurrentMetadata("http.client", ActivityKind.Client, copySigninProviderTags: false);
        activity?.SetTag("http.request.method", method);
        activity?.SetTag("url.path", path);

        try
        {
            var result = await action(activity).ConfigureAwait(false);
            activity?.SetStatus(ActivityStatusCode.Ok);
            return result;
        }
        catch (Exception ex)
        {
            var statusCode = getStatusCode?.Invoke(ex);
            if (statusCode is not null)
            {
                // The status code tag is recorded even when the exception is treated as expected.
                activity?.SetTag("http.response.status_code", statusCode);
            }

            // Passing a null expectedStatus means an expected exception leaves the status unset
            // instead of marking it Ok.
            SetExceptionStatus(activity, ex, isExpectedException, expectedStatus: null);
            throw;
        }
    }

    private static void SetExceptionStatus(
        Activity? activity,
        Exception exception,
        Func<Exception, bool>? isExpectedException = null,
        ActivityStatusCode? expectedStatus = ActivityStatusCode.Ok)
    {
        if (activity is null)
        {
            return;
        }

        // Comparing with true treats a missing predicate the same as a predicate that returns
        // false.
        var expected = isExpectedException?.Invoke(exception) == true;
        if (expected)
        {
            if (expectedStatus is { } status)
            {
                activity.SetStatus(status);
            }

            return;
        }

        // When DescribeException yields null, the description falls back to the operation name,
        // e.g. "http.client failed".
        activity.SetStatus(ActivityStatusCode.Error, DescribeException(exception) ?? activity.OperationName + " failed");
    }

    /// <summary>
    /// Keeps only the first line, returns null for empty or whitespace-only input, and limits the
    /// result to 200 characters plus "...". For example, "Timeout\r\nat Foo()" becomes "Timeout".
    /// </summary>
    public static string? SanitizeStatusDescription(string? description)
    {
        if (string.IsNullOrEmpty(description))
        {
            return null;
        }

        var span = description.AsSpan();
        var newlineIndex = span.IndexOfAny('\r', '\n');
        if (newlineIndex >= 0)
        {
            span = span[..newlineIndex];
        }

        if (span.Trim().IsEmpty)
        {
            return null;
        }

        if (span.Length <= MaxStatusDescriptionLength)
        {
            return span.ToString();
        }

        var cut = MaxStatusDescriptionLength;
        // A 250-character text is cut to 200 characters plus "...". The cut moves back one
        // character if it would split a surrogate pair.
        if (char.IsHighSurrogate(span[cut - 1]) && char.IsLowSurrogate(span[cut]))
        {
            cut--;
        }

        return string.Concat(span[..cut], "...");
    }

    public static string? DescribeException(Exception exception)
    {
        if (IsDefaultDotNetMessage(exception))
        {
            return null;
        }

        return SanitizeStatusDescription(exception.Message);
    }

    private static bool IsDefaultDotNetMessage(Exception exception)
        => exception.Message == $"Exception of type '{exception.GetType()}' was thrown.";

    private static void CopyTag(Activity? source, Activity target, string tagName)
    {
        var value = source?.GetTagItem(tagName);
        if (value is not null)
        {
            target.SetTag(tagName, value);
        }
    }
}

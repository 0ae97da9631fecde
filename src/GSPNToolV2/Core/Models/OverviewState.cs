/*
 * Immutable records holding overview content: notifications, activity rows, warnings, and service,
 * updater, API and update summary strings.
 */
namespace GSPNToolV2.Core.Models;

public sealed record OverviewNotification(string Title, string Message, string Timestamp);

public sealed record OverviewActivity(string Time, string Action, string Target, string Status, string Tone);

public sealed record OverviewWarning(string Message);

public sealed record OverviewState(
    bool HasContent,
    string LastUpdated,
    string ServiceSummary,
    string ServiceHealth,
    string UpdaterStatus,
    string ApiStatus,
    string UpdateSummary,
    IReadOnlyList<OverviewNotification> Notifications,
    IReadOnlyList<OverviewActivity> Activities,
    IReadOnlyList<OverviewWarning> Warnings)
{
    /// <summary>
    /// One shared instance with HasContent false, empty strings and zero-length arrays, so readers
    /// can iterate the lists without null checks; a with-expression copy leaves this instance
    /// unchanged.
    /// </summary>
    public static OverviewState Empty { get; } = new(
        HasContent: false,
        LastUpdated: string.Empty,
        ServiceSummary: string.Empty,
        ServiceHealth: string.Empty,
        UpdaterStatus: string.Empty,
        ApiStatus: string.Empty,
        UpdateSummary: string.Empty,
        Notifications: Array.Empty<OverviewNotification>(),
        Activities: Array.Empty<OverviewActivity>(),
        Warnings: Array.Empty<OverviewWarning>());
}

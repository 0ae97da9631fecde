/*
 * Immutable records hold what the feature pages display: audit progress, action history and user
 * settings, plus an aggregate that bundles these with date, color and battery state.
 */
namespace GSPNToolV2.Core.Models;

public sealed record OneUiAuditState(
    bool HasDevice,
    string Stage,
    int DetectedCount,
    int VerifiedCount,
    IReadOnlyList<OneUiAuditItem> Items);

public sealed record HistoryItem(
    string Time,
    string Action,
    string Target,
    string Result,
    string Tone);

public sealed record HistoryState(IReadOnlyList<HistoryItem> Items);

public sealed record SettingsState(
    bool CheckUpdatesAutomatically,
    bool ShowNotifications,
    bool ConfirmDangerousActions,
    bool MinimizeToTray,
    string Language,
    string Theme);

public sealed record FeaturePagesState(
    DeviceDateState DeviceDate,
    ColorState Color,
    BatteryState Battery,
    OneUiAuditState OneUi,
    HistoryState History,
    SettingsState Settings)
{
    /// <summary>
    /// Created once and shared. Each section starts with no device, zero counts and empty arrays,
    /// and settings start with update checks, notifications and dangerous-action confirmation on
    /// and tray minimizing off.
    /// </summary>
    public static FeaturePagesState Empty { get; } = new(
        new DeviceDateState(false, string.Empty, string.Empty, string.Empty),
        new ColorState(false, string.Empty, string.Empty, Array.Empty<ColorModelOption>()),
        new BatteryState(false, 0, string.Empty, Array.Empty<BatteryMetric>()),
        new OneUiAuditState(false, "Chưa có thiết bị", 0, 0, Array.Empty<OneUiAuditItem>()),
        new HistoryState(Array.Empty<HistoryItem>()),
        new SettingsState(true, true, true, false, "Tiếng Việt", "Tối"));
}

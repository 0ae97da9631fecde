/*
 * Immutable records carry dashboard data in nested shapes: colors listed per model inside a color
 * state, labeled metrics inside a battery state, and flat audit rows.
 */
namespace GSPNToolV2.Core.Models;

public sealed record ColorOption(string Name, string Code, string Tone, string ImageResourcePath);
/// <summary>
/// Record equality compares AvailableColors by list reference, not by the items it holds.
/// </summary>
public sealed record ColorModelOption(string DisplayName, string ModelCode, string ImageResourcePath, string OfficialProductPage, IReadOnlyList<ColorOption> AvailableColors);
public sealed record ColorState(bool HasDevice, string CurrentColor, string CurrentCode, IReadOnlyList<ColorModelOption> AvailableModels);
public sealed record BatteryMetric(string Label, string Value, string Tone = "Default");
public sealed record BatteryState(bool HasDevice, int ChargePercent, string HealthLabel, IReadOnlyList<BatteryMetric> Metrics);
public sealed record OneUiAuditItem(string Title, string Detail, string Status, string Tone);

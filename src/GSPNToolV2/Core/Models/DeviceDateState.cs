/*
 * Immutable record pairing a device-present flag with three date strings.
 */
namespace GSPNToolV2.Core.Models;

public sealed record DeviceDateState(bool HasDevice, string FactoryDate, string ActivationDate, string RequestedDate);

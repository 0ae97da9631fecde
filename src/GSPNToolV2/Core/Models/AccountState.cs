/*
 * Immutable record of account values: one authentication flag plus seven strings, compared by
 * value.
 */
namespace GSPNToolV2.Core.Models;

public sealed record AccountState(
    bool IsAuthenticated,
    string Email,
    string Plan,
    string Credit,
    string LicenseName,
    string LicenseExpiry,
    string MachineIdLine1,
    string MachineIdLine2);

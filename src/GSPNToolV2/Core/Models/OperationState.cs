/*
 * Immutable busy flag, status text and display time for an operation.
 */
namespace GSPNToolV2.Core.Models;

public sealed record OperationState(bool IsBusy, string StatusText, DateTime DisplayTime);

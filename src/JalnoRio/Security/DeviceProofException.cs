/*
 * A sealed, assembly-internal exception type that callers can also catch as
 * InvalidOperationException.
 */
using System;

namespace JalnoRio.Security;

internal sealed class DeviceProofException : InvalidOperationException
{
    public DeviceProofException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure available as InnerException.
    /// </summary>
    public DeviceProofException(string message, Exception innerException) : base(message, innerException) { }
}

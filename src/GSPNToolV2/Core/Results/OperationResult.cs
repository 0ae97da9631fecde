/*
 * Value-equal result pairing a success flag with a message.
 */
namespace GSPNToolV2.Core.Results;

public sealed record OperationResult(bool IsSuccess, string Message)
{
    /// <summary>
    /// Always yields IsSuccess false, so callers that test the flag treat a preview as not
    /// succeeded.
    /// </summary>
    public static OperationResult PreviewOnly(string message) => new(false, message);
}

/*
 * Holds the product's display name and version string as constants.
 */
namespace GSPNToolV2.Core;

public static class ProductIdentity
{
    public const string Name = "GSPN Tool V2";
    public const string Version = "v2.0.0";
}

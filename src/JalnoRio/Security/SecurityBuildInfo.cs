/*
 * Compile-time settings for the production build: the public key blob and key id that
 * SessionTokenVerifier checks token headers and signatures against, plus the product version.
 */
namespace JalnoRio.Security;

internal static class SecurityBuildInfo
{
    public const string BuildProfile = "Production";
    public const string SessionEccPublicBlobBase64 = "RUNTMSAAAADyTS9B044n6qAJ0Ady0Nf6mOabSl+bLS+wDFZTfxzqrppHDTf6Vnw9cEVoDKpnl+CxfSDOVjwimmoUsuMyxIen";
    public const string SessionSigningKeyId = "st-p256-2026-01";
    public const string ProductVersion = "4.3.0";

    public static bool IsProduction => true;
}

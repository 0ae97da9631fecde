/*
 * Tests the shared core stores and helpers: the machine id format, saving UI preferences and the
 * manifest floor with their fallback on a corrupt file, parsing and verifying the feature license
 * manifest, the split between session and error logs, and the value types of the JSON serializer
 * shim. The stores use the files named by AppDataPaths, so several tests overwrite those files and
 * read them back.
 */
using System.Text.Json;
using System.Web.Script.Serialization;
using GSPNToolV2.Launcher.Services;
using JalnoDor.Core;
using JalnoDor.Core.Auth;
using JalnoDor.Core.Logging;
using JalnoDor.Core.Storage;
using Xunit;

namespace GSPNToolV2.Tests;

public class CoreStoreTests
{
    [Fact]
    public void Machine_id_is_six_groups_of_four_hex_digits()
    {
        // The pattern asks for 24 uppercase hex digits in six dash-separated groups, for example
        // 0A1B-2C3D-4E5F-6071-8293-A4B5.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", new MachineIdentityProvider().MachineId);
    }

    [Fact]
    public void Ui_prefs_round_trip_and_fall_back_to_defaults_on_a_bad_file()
    {
        var store = new UiPrefsStore();
        store.Save(new UiPrefs { RememberEmail = true, RememberedEmail = "user@example.com", LastSelectedModuleId = "telnevan" });

        var loaded = store.Load();
        Assert.Equal((true, "user@example.com", "telnevan"), (loaded.RememberEmail, loaded.RememberedEmail, loaded.LastSelectedModuleId));

        // After the file is overwritten with broken JSON, Load must not throw. It returns
        // defaults, which shows here as RememberEmail being false.
        File.WriteAllText(AppDataPaths.UiPrefsPath, "{ not json");
        Assert.False(store.Load().RememberEmail);
    }

    /// <summary>
    /// The null-forgiving operator assumes TryParse succeeds. That holds for object roots, even
    /// minimal ones, but not for an array root.
    /// </summary>
    private static FeatureLicenseManifest Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return FeatureLicenseManifest.TryParse(document.RootElement)!;
    }

    /// <summary>
    /// In leaf_pins, one entry is a padded uppercase 64-character pin, one is a short string and
    /// one is a number, so the parser's filtering shows. Both user_id and sub are present so their
    /// precedence can be checked.
    /// </summary>
    private const string ManifestJson = """
        { "version": "2", "tool_slug": "telnevan", "user_id": 42, "sub": 7, "machine_id": "ABCD-1234",
          "email": "user@example.com", "expires_at": "2027-01-01T00:00:00Z", "issued_at": "2026-12-01T00:00:00Z",
          "leaf_pins": [" AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA ", "abc", 5],
          "intermediate_pins": ["bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb"],
          "manifest_signature_alg": "RSA-SHA256-V2", "manifest_signature": "c2lnbmF0dXJl" }
        """;

    [Fact]
    public void Manifest_parse_prefers_user_id_and_keeps_only_full_pins_lowercased()
    {
        var manifest = Parse(ManifestJson);

        // user_id 42 wins over sub 7. Without user_id, sub supplies the id.
        Assert.Equal(42, manifest.UserId);
        // Only the 64-character pin survives, trimmed and lowercased. The short string and the
        // number 5 are dropped.
        Assert.Equal(new[] { new string('a', 64) }, manifest.LeafPins);
        Assert.Equal(7, Parse("""{ "sub": 7 }""").UserId);
        Assert.Null(FeatureLicenseManifest.TryParse(JsonDocument.Parse("[]").RootElement));
    }

    [Fact]
    public void Manifest_floor_round_trips_and_reads_a_bad_file_as_nothing()
    {
        var manifest = Parse(ManifestJson);
        // WriteVerified stores the manifest as the floor. Load must return every scalar field and
        // both pin lists unchanged.
        ManifestFloorStore.WriteVerified(manifest);

        var floor = ManifestFloorStore.Load()!;
        Assert.Equal(
            (manifest.Version, manifest.ToolSlug, manifest.UserId, manifest.MachineId, manifest.Email, manifest.ExpiresAt, manifest.IssuedAt, manifest.SignatureAlgorithm, manifest.Signature),
            (floor.Version, floor.ToolSlug, floor.UserId, floor.MachineId, floor.Email, floor.ExpiresAt, floor.IssuedAt, floor.SignatureAlgorithm, floor.Signature));
        Assert.Equal(manifest.LeafPins, floor.LeafPins);
        Assert.Equal(manifest.IntermediatePins, floor.IntermediatePins);

        // A corrupt floor file reads as null instead of throwing.
        File.WriteAllText(AppDataPaths.ManifestFloorPath, "{ not json");
        Assert.Null(ManifestFloorStore.Load());
    }

    /// <summary>
    /// Each row differs from the fixture in at least one way: an older algorithm, another tool
    /// slug, another machine id, or the same machine id in lowercase. The fixture's signature is
    /// not a real one, so Verify must return false for every row.
    /// </summary>
    [Theory]
    [InlineData("RSA-SHA256-V1", "telnevan", "ABCD-1234")]
    [InlineData("RSA-SHA256-V2", "other", "ABCD-1234")]
    [InlineData("RSA-SHA256-V2", "telnevan", "FFFF-0000")]
    [InlineData("RSA-SHA256-V2", "telnevan", "abcd-1234")]
    public void Manifest_verifier_refuses_a_wrong_algorithm_tool_machine_or_signature(string algorithm, string tool, string machine)
    {
        var manifest = Parse(ManifestJson.Replace("RSA-SHA256-V2", algorithm));

        Assert.False(FeatureLicenseManifestVerifier.Verify(manifest, tool, machine));
    }

    [Fact]
    public void Errors_go_to_both_logs_and_other_lines_to_the_session_log_only()
    {
        // Info lines go only to the session log, while Error lines go to both logs. The GUIDs tell
        // this run's lines apart from earlier content in the shared files.
        var log = new SessionLogWriter();
        log.Info("info-" + Guid.NewGuid());
        var error = "error-" + Guid.NewGuid();
        log.Error("  " + error + "  ");

        var session = File.ReadAllText(AppDataPaths.SessionLogPath);
        var errors = File.ReadAllText(AppDataPaths.ErrorLogPath);
        // The spaces around the message are trimmed before writing, and each entry ends with a
        // newline.
        Assert.Contains("[ERROR] " + error + Environment.NewLine, session);
        Assert.Contains("[ERROR] " + error + Environment.NewLine, errors);
        Assert.DoesNotContain("[INFO]", errors);
    }

    [Fact]
    public void Json_shim_gives_plain_values()
    {
        // The shim turns JSON integers into long, fractions into double, arrays into object[],
        // nested objects into Dictionary<string, object>, and null into null.
        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("""{"n":5,"d":1.5,"a":[1,"x"],"o":{"ok":true},"z":null}""")!;

        Assert.Equal(5L, data["n"]);
        Assert.Equal(1.5, data["d"]);
        Assert.Equal(new object[] { 1L, "x" }, Assert.IsType<object[]>(data["a"]));
        Assert.Equal(true, Assert.IsType<Dictionary<string, object>>(data["o"])["ok"]);
        Assert.Null(data["z"]);
        // Deserializing an array into a dictionary gives null instead of throwing.
        Assert.Null(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("[1]"));
    }
}

/*
 * Exercises the core helpers that rewrite saved client files: merging a saved provider profile
 * into a live config, preparing a guest launch, building and rekeying a bearer relay, comparing
 * provider fields, writing service and model profiles, and reformatting saved JSON and TOML. Most
 * tests parse the produced bytes back with Tomlyn and check single keys rather than whole texts,
 * and compare exact text only where a comment or a layout is asserted. The shared configs come
 * from Sandbox through the static using, and no test here creates a Sandbox or touches its
 * folders.
 */
using Switchboard.Core;
using Tomlyn;
using Tomlyn.Model;
using Xunit;
using static Switchboard.Tests.Sandbox;

namespace Switchboard.Tests;

public class SavedProfileConfigTests
{
    /// <summary>
    /// The leading comment, policy and features table give a merge something it must keep as well
    /// as something it must replace.
    /// </summary>
    private const string Live = """
        # my settings
        model = "o3"
        approval_policy = "never"

        [features]
        web_search = true
        """;

    /// <summary>
    /// Model decodes the bytes as UTF-8 before parsing; Provider casts through model_providers to
    /// one entry, so a missing table or id fails the test instead of passing quietly.
    /// </summary>
    private static TomlTable Model(byte[] config) => Toml.ToModel(Text(config));

    private static TomlTable Provider(byte[] config, string id)
        => (TomlTable)((TomlTable)Model(config)["model_providers"])[id];

    [Fact]
    public void MergeTakesTheProviderKeepsOtherSettingsAndRefusesAForbiddenLoginPolicy()
    {
        // The relay profile supplies model_provider and its provider table, while model "o3" and
        // features come from the live file; the comment line must still come first in the output
        // text.
        var merged = SavedProfileConfig.Merge(Bytes(Live), Bytes(RelayConfig));

        var model = Model(merged);
        Assert.Equal("relay", model["model_provider"]);
        Assert.Equal("o3", model["model"]);
        Assert.Equal(true, ((TomlTable)model["features"])["web_search"]);
        Assert.Equal("https://relay.invalid/v1", Provider(merged, "relay")["base_url"]);
        Assert.StartsWith("# my settings", Text(merged));

        // A forced_login_method prepended to the live file makes Merge throw: "chatgpt" when the
        // third argument is false, "api" when it is true.
        var forced = Bytes("forced_login_method = \"chatgpt\"\n" + Live);
        Assert.Throws<InvalidDataException>(() => SavedProfileConfig.Merge(forced, Bytes(RelayConfig), false));
        var apiOnly = Bytes("forced_login_method = \"api\"\n" + Live);
        Assert.Throws<InvalidDataException>(() => SavedProfileConfig.Merge(apiOnly, Bytes(RelayConfig), true));
    }

    [Fact]
    public void ForGuestLaunchTurnsOffOfficialAuthOnlyWhereNoPolicyForcesIt()
    {
        // requires_openai_auth becomes false while model stays; a forced_chatgpt_workspace_id is
        // refused, and so is Live, which names no custom provider.
        var guest = SavedProfileConfig.ForGuestLaunch(Bytes(RelayConfig));

        Assert.Equal(false, Provider(guest, "relay")["requires_openai_auth"]);
        Assert.Equal("gpt-5", Model(guest)["model"]);
        Assert.Throws<InvalidDataException>(() => SavedProfileConfig.ForGuestLaunch(Bytes("forced_chatgpt_workspace_id = \"w\"\n" + RelayConfig)));
        Assert.Throws<InvalidDataException>(() => SavedProfileConfig.ForGuestLaunch(Bytes(Live)));
    }

    [Fact]
    public void CreateAccapiWritesABearerRelayWhoseKeyCanBeReplaced()
    {
        // model_provider switches to "custom" while the relay table is kept, and an empty JSON
        // object as auth still forms a valid bearer pair with the result.
        var created = SavedProfileConfig.CreateAccapi(Bytes(RelayConfig), "key-one");

        Assert.True(SavedProfileConfig.IsAccapiBearerConfiguration(created));
        Assert.True(SavedProfileConfig.UsesAccapiProvider(created));
        Assert.True(SavedProfileConfig.IsValidBearerPair(Bytes("{}"), created));
        Assert.Equal("custom", Model(created)["model_provider"]);
        Assert.Equal("Relay", Provider(Bytes(Text(created)), "relay")["name"]);

        // Only the custom table's experimental_bearer_token changes and the old key vanishes; a
        // key containing a space and a config not made by CreateAccapi are refused with different
        // exceptions.
        var replaced = SavedProfileConfig.ReplaceAccapiKey(created, "key-two");
        Assert.Equal("key-two", Provider(replaced, "custom")["experimental_bearer_token"]);
        Assert.DoesNotContain("key-one", Text(replaced));
        Assert.Throws<ArgumentException>(() => SavedProfileConfig.ReplaceAccapiKey(created, "two words"));
        Assert.Throws<InvalidDataException>(() => SavedProfileConfig.ReplaceAccapiKey(Bytes(RelayConfig), "key-two"));
    }

    [Fact]
    public void MatchesComparesTheProviderFieldsWithTheOptionalOfficialLoginOverride()
    {
        var guest = SavedProfileConfig.ForGuestLaunch(Bytes(RelayConfig));

        // The guest copy differs only in requires_openai_auth, so it matches once the third
        // argument is false; Live matches nothing, not even itself.
        Assert.True(SavedProfileConfig.Matches(Bytes(RelayConfig), Bytes(RelayConfig)));
        Assert.False(SavedProfileConfig.Matches(Bytes(RelayConfig), guest));
        Assert.True(SavedProfileConfig.Matches(Bytes(RelayConfig), guest, false));
        Assert.False(SavedProfileConfig.Matches(Bytes(RelayConfig), Bytes(Live)));
        Assert.False(SavedProfileConfig.Matches(Bytes(Live), Bytes(Live), false));
    }

    [Fact]
    public void ConfigEditorWritesServiceAndModelFieldsAndRefusesABadRetryCount()
    {
        // Field values are strings: "3" is stored as the integer 3, the fifth argument becomes
        // env_key, and wire_api is "responses" though the service never set it.
        var service = new ServiceProfile("s1", "Mine", "mine", "http://127.0.0.1:1/v1", "MINE_KEY",
            new Dictionary<string, string> { ["request_max_retries"] = "3" }, DateTimeOffset.UtcNow);
        var model = new ModelProfile("m1", "s1", "mine-large", new Dictionary<string, string> { ["model_reasoning_effort"] = "high" }, "manual", DateTimeOffset.UtcNow);

        var merged = ConfigEditor.Merge(Bytes(Live), service, model);

        var table = Model(merged);
        Assert.Equal("mine", table["model_provider"]);
        Assert.Equal("mine-large", table["model"]);
        Assert.Equal("high", table["model_reasoning_effort"]);
        var provider = Provider(merged, "mine");
        Assert.Equal(3L, provider["request_max_retries"]);
        Assert.Equal("MINE_KEY", provider["env_key"]);
        Assert.Equal("responses", provider["wire_api"]);

        // A stream_max_retries of 101 is rejected with the exact message asserted; passing null
        // shows the model profile is optional.
        var bad = service with { Fields = new Dictionary<string, string> { ["stream_max_retries"] = "101" } };
        Assert.Equal("重试次数无效。", Assert.Throws<InvalidDataException>(() => ConfigEditor.Merge(Bytes(Live), bad, null)).Message);
    }

    [Fact]
    public void FormatIndentsJsonAlignsTomlAndNamesTheFaultOfAnInvalidFile()
    {
        // JSON gets two-space indents, an empty object as {} and a final newline; TOML gets single
        // spaces around = and a blank line before each table; broken input throws a message chosen
        // by the file name.
        Assert.Equal("{\n  \"a\": [\n    1,\n    2\n  ],\n  \"b\": {}\n}\n", SavedFileFormatting.Format("auth.json", "{\"a\":[1, 2],\"b\":{ }}"));
        Assert.Equal("a = 1\n\n[t]\nb = \"x\"\n", SavedFileFormatting.Format("config.toml", "a\t=  1\n[t]\nb=\"x\"\n"));
        Assert.Equal("JSON 格式无效，请检查括号、引号和逗号。",
            Assert.Throws<InvalidDataException>(() => SavedFileFormatting.Format("auth.json", "{\"a\":")).Message);
        Assert.Equal("TOML 格式无效，请检查配置项、引号和分节括号。",
            Assert.Throws<InvalidDataException>(() => SavedFileFormatting.Format("config.toml", "[t")).Message);
    }
}

/*
 * Edits a TOML configuration as raw text, so comments and layout survive, to switch its active
 * model provider and that provider's connection fields to a saved profile or to a relay reached
 * with a bearer key. Parse decodes strict UTF-8 and rejects syntax errors or an active profile.
 * ReadSpec then pulls out the target provider id and its recognized fields as a Spec. SetValues,
 * SetValue, RemoveValue and EnsureProviderSection splice new text at spans that Index finds in the
 * Tomlyn syntax tree. The result is re-parsed, and VerifyPreservedSettings rejects changes outside
 * the provider selection and its connection keys, while Matches or IsAccapiBearerConfiguration
 * confirm the intended values landed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Tomlyn;
using Tomlyn.Helpers;
using Tomlyn.Syntax;
using Tomlyn.Model;

namespace Switchboard.Core;

internal static class SavedProfileConfig
{
    /// <summary>
    /// Exact base URL written into relay providers. IsAccapiBearerConfiguration and CreateAccapi
    /// compare base_url to it by plain string equality, while UsesAccapiProvider accepts looser
    /// spellings of the same address.
    /// </summary>
    internal const string AccapiBaseUrl = "https://api.accapi.fun/v1";
    /// <summary>
    /// The provider keys ReadSpec copies into a Spec, and so the only ones Merge writes back or
    /// Matches compares. requires_openai_auth must be a bool and the others strings.
    /// </summary>
    private static readonly string[] ProviderFields =
    {
        "name","base_url","wire_api","requires_openai_auth",
        "experimental_bearer_token"
    };

    /// <summary>
    /// Returns a copy of the config in which only the active custom provider's requires_openai_auth
    /// becomes false. ReadSpec with false rejects the default provider or a missing provider table
    /// before anything is edited, and a policy forcing official login blocks the change.
    /// </summary>
    public static byte[] ForGuestLaunch(byte[] current)
    {
        var currentToml = Parse(current);
        var spec = ReadSpec(currentToml, false);
        if (currentToml.ContainsKey("forced_chatgpt_workspace_id")
            || currentToml.TryGetValue("forced_login_method", out var forced)
            && forced is string method && method == "chatgpt")
            throw new InvalidDataException("当前策略要求官方登录，无法以游客方式进入；未改变登录策略。");
        // A second parse builds the expected model, the original tree with just the one flag
        // changed. The casts hold because ReadSpec has already thrown unless
        // model_providers[spec.Provider] is a table.
        var next = Parse(current);
        var provider = (TomlTable)next["model_providers"];
        ((TomlTable)provider[spec.Provider])["requires_openai_auth"] = false;
        // Decoding with throwOnInvalidBytes true raises DecoderFallbackException on malformed
        // UTF-8 instead of substituting characters that would then be written back.
        var text = new UTF8Encoding(false, true).GetString(current);
        var result = Encoding.UTF8.GetBytes(SetValues(text, (new[] { "model_providers", spec.Provider, "requires_openai_auth" }, false)));
        // Deep comparison against next catches a text edit that landed in the wrong place or
        // disturbed neighbouring values.
        if (!EqualSetting(next, Parse(result)))
            throw new InvalidDataException("游客启动配置改变了其他设置，未应用。");
        return result;
    }

    /// <summary>
    /// Rewrites current so its provider selection and connection fields follow saved.
    /// relayOfficialLogin null keeps saved's requires_openai_auth. true or false overrides it, and
    /// any non-null value also rejects a saved profile on the default provider.
    /// </summary>
    public static byte[] Merge(byte[] current, byte[] saved, bool? relayOfficialLogin = null)
    {
        var text = new UTF8Encoding(false, true).GetString(current);
        var existing = Parse(current);
        var savedToml = Parse(saved);
        var spec = ReadSpec(savedToml, relayOfficialLogin);
        // Guest mode (false) is refused when current forces official login, and official login
        // (true) is refused when current forces api login. Nothing is written in either case.
        if (relayOfficialLogin == false
            && (existing.ContainsKey("forced_chatgpt_workspace_id")
                || existing.TryGetValue("forced_login_method", out var guestForced)
                && guestForced is string guestLogin && guestLogin == "chatgpt"))
            throw new InvalidDataException("当前策略要求官方登录，无法使用游客模式；未改变登录策略。");
        if (relayOfficialLogin == true
            && existing.TryGetValue("forced_login_method", out var officialForced)
            && officialForced is string officialLogin && officialLogin == "api")
            throw new InvalidDataException("当前策略只允许 API 登录，无法启用官方登录；未改变登录策略。");
        // A saved profile without model_provider, applied to a config already on the default
        // provider, needs no edit, so a copy is returned. If current uses a custom provider
        // instead, the code below writes the default id into model_provider explicitly.
        if (!savedToml.ContainsKey("model_provider") && ProviderId(existing) == "openai")
            return current.ToArray();

        var values = new List<(string[] Path, object? Value)>
        {
            (new[] { "model_provider" }, spec.Provider)
        };
        // The provider header is created first so that SetValues finds a table to insert missing
        // fields under, rather than writing dotted keys at the top level.
        if (spec.Fields is not null)
        {
            text = EnsureProviderSection(text, spec.Provider);
            foreach (var field in spec.Fields)
                values.Add((new[] { "model_providers", spec.Provider, field.Key }, field.Value));
        }
        text = SetValues(text, values.ToArray());
        // A bearer token conflicts with env_key, auth and Authorization headers on the same
        // provider. Matches would fail below if they stayed.
        if (spec.Fields is not null && HasBearer(spec.Fields))
            text = ClearBearerConflicts(text, spec.Provider);
        var result = Encoding.UTF8.GetBytes(text);
        var mergedToml = Parse(result);
        // Whole trees from before and after are compared first; Matches then confirms that every
        // spec field equals the merged value.
        VerifyPreservedSettings(existing, mergedToml, spec);
        if (!Matches(spec, mergedToml))
            throw new InvalidDataException("提供方字段合并结果无法校验。");
        return result;
    }

    /// <summary>
    /// Parses all three inputs and reads the spec from saved without an override, then runs the
    /// same tree comparison Merge uses, throwing on the first disallowed difference.
    /// </summary>
    internal static void VerifyPreservedSettings(byte[] current, byte[] saved, byte[] candidate)
        => VerifyPreservedSettings(Parse(current), Parse(candidate), ReadSpec(Parse(saved)));

    /// <summary>
    /// Walks both trees together and throws if any setting outside the editable set was added,
    /// removed or changed. Editable leaves are model_provider, the spec's fields under
    /// model_providers.&lt;provider&gt; and, for a bearer spec, the conflicting auth keys
    /// ClearBearerConflicts may delete.
    /// </summary>
    private static void VerifyPreservedSettings(TomlTable current, TomlTable candidate, Spec spec)
    {
        // Leaf paths allowed to differ. With a bearer spec on provider custom, [model_providers,
        // custom, http_headers, authorization] is editable because the header name matches
        // case-insensitively, but [model_providers, custom, http_headers, X-Id] is not.
        bool Editable(string[] path)
        {
            if (Same(path, new[] { "model_provider" })) return true;
            if (path.Length < 3 || path[0] != "model_providers" || path[1] != spec.Provider || spec.Fields is null) return false;
            if (path.Length == 3 && spec.Fields.ContainsKey(path[2])) return true;
            return HasBearer(spec.Fields) && (path.Length == 3 && (path[2] == "env_key" || path[2] == "auth")
                || path.Length == 4 && (path[2] == "http_headers" || path[2] == "env_http_headers")
                    && path[3].Equals("Authorization", StringComparison.OrdinalIgnoreCase));
        }

        // Tables the edit may create from nothing: model_providers, the provider table and, under
        // a bearer spec, its header tables. Being a container does not make their other contents
        // editable.
        bool EditableContainer(string[] path)
            => spec.Fields is not null && (Same(path, new[] { "model_providers" }) || Same(path, new[] { "model_providers", spec.Provider })
                || path.Length == 3 && path[0] == "model_providers" && path[1] == spec.Provider && HasBearer(spec.Fields)
                && (path[2] == "http_headers" || path[2] == "env_http_headers"));

        void Check(TomlTable before, TomlTable after, string[] parent)
        {
            foreach (var key in before.Keys.Union(after.Keys, StringComparer.Ordinal))
            {
                var path = parent.Append(key).ToArray();
                if (Editable(path)) continue;
                bool hadOld = before.TryGetValue(key, out var oldValue), hadNew = after.TryGetValue(key, out var newValue);
                // When both sides hold tables the walk descends, so a changed table is judged key
                // by key rather than as a whole.
                if (oldValue is TomlTable oldTable && newValue is TomlTable newTable)
                {
                    Check(oldTable, newTable, path);
                    continue;
                }
                // A container that appears or disappears is compared against an empty table, so
                // only editable leaves may be inside it. A new [model_providers.custom] holding
                // name and base_url passes, while one also holding an unlisted key such as model
                // fails.
                if (hadOld != hadNew && EditableContainer(path) && (oldValue ?? newValue) is TomlTable containerTable)
                {
                    Check(hadOld ? containerTable : new TomlTable(), hadNew ? containerTable : new TomlTable(), path);
                    continue;
                }
                // Any other difference aborts the operation: a key that appears or vanishes
                // outside a container, or a changed scalar, array or type.
                if (hadOld != hadNew || !EqualSetting(oldValue, newValue))
                    throw new InvalidDataException("合并结果改变了账号连接之外的设置，未应用。");
            }
        }
        Check(current, candidate, Array.Empty<string>());
    }

    /// <summary>
    /// Structural equality over the parsed model. Tables compare by key count and per-key values,
    /// ignoring order, and other sequences compare element by element in order. Strings are kept
    /// out of the sequence branch because they enumerate as characters. The rest falls to
    /// object.Equals, so boxed numbers of different types differ.
    /// </summary>
    private static bool EqualSetting(object? before, object? after)
    {
        if (before is TomlTable oldTable && after is TomlTable newTable)
            return oldTable.Count == newTable.Count && oldTable.All(item =>
                newTable.TryGetValue(item.Key, out var value) && EqualSetting(item.Value, value));
        if (before is not string && after is not string && before is System.Collections.IEnumerable oldItems
            && after is System.Collections.IEnumerable newItems)
        {
            var old = oldItems.Cast<object?>().ToArray();
            var changed = newItems.Cast<object?>().ToArray();
            return old.Length == changed.Length && Enumerable.Range(0, old.Length)
                .All(index => EqualSetting(old[index], changed[index]));
        }
        return Equals(before, after);
    }

    /// <summary>
    /// Reports whether current already carries saved's provider selection and fields, with the same
    /// optional override as Merge. Parse and format errors count as a mismatch; other exceptions
    /// still propagate.
    /// </summary>
    public static bool Matches(byte[] saved, byte[] current, bool? relayOfficialLogin = null)
    {
        try
        {
            var spec = ReadSpec(Parse(saved), relayOfficialLogin);
            var live = Parse(current);
            return Matches(spec, live);
        }
        catch (Exception ex) when (ex is InvalidDataException or TomlException or DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// The provider id must match, and a spec without fields needs nothing more. Otherwise every
    /// spec field must exist with an equal value, and a bearer spec also requires no conflicting
    /// auth keys. Keys outside the spec are ignored.
    /// </summary>
    private static bool Matches(Spec spec, TomlTable live)
    {
        if (ProviderId(live) != spec.Provider) return false;
        if (spec.Fields is null) return true;

        if (!live.TryGetValue("model_providers", out var providersValue)
            || providersValue is not TomlTable providers
            || !providers.TryGetValue(spec.Provider, out var providerValue)
            || providerValue is not TomlTable provider)
            return false;

        if (spec.Fields.Any(field => !provider.TryGetValue(field.Key, out var found) || !Equals(found, field.Value)))
            return false;
        return !HasBearer(spec.Fields) || !HasBearerConflicts(provider);
    }

    /// <summary>
    /// False for the default provider and true when a custom id names an existing provider table. A
    /// custom id without its table throws instead of returning false.
    /// </summary>
    public static bool UsesCustomProvider(byte[] content)
    {
        var config = Parse(content);
        var id = ProviderId(config);
        if (id == "openai") return false;
        if (!config.TryGetValue("model_providers", out var value)
            || value is not TomlTable providers
            || !providers.TryGetValue(id, out var provider)
            || provider is not TomlTable)
            throw new InvalidDataException("当前提供方无法识别。");
        return true;
    }

    /// <summary>
    /// True only when the auth JSON is an object with no properties and the config is a complete
    /// relay bearer configuration. Malformed JSON throws from JsonDocument.Parse.
    /// </summary>
    public static bool IsValidBearerPair(byte[] auth, byte[] config)
    {
        using var authJson = JsonDocument.Parse(auth);
        return authJson.RootElement.ValueKind == JsonValueKind.Object
            && !authJson.RootElement.EnumerateObject().Any()
            && IsAccapiBearerConfiguration(config);
    }

    /// <summary>
    /// Strict check of the active provider. It requires a valid bearer token, requires_openai_auth
    /// exactly false, base_url equal to AccapiBaseUrl, wire_api "responses", compatible global
    /// credential policies and no conflicting auth keys.
    /// </summary>
    public static bool IsAccapiBearerConfiguration(byte[] config)
    {
        var toml = Parse(config);
        var spec = ReadSpec(toml);
        if (spec.Fields is null || !HasBearer(spec.Fields)
            || spec.Fields.GetValueOrDefault("requires_openai_auth") is not false
            || spec.Fields.GetValueOrDefault("base_url") as string != AccapiBaseUrl
            || spec.Fields.GetValueOrDefault("wire_api") as string != "responses"
            || spec.Fields.GetValueOrDefault("experimental_bearer_token") is not string key
            || !ValidAccapiKey(key) || !AccapiPoliciesAllow(toml))
            return false;
        // Both lookups succeed because ReadSpec returns non-null Fields only after locating this
        // provider table.
        if (toml["model_providers"] is not TomlTable providers || providers[spec.Provider] is not TomlTable provider)
            return false;
        return !HasBearerConflicts(provider);
    }

    /// <summary>
    /// Looser test on the active provider's base_url. Parsed as an absolute URI, it must be https
    /// on the default port at the relay host in any case, with path /v1 with or without trailing
    /// slashes and no user info, query or fragment. Other fields are not checked.
    /// </summary>
    public static bool UsesAccapiProvider(byte[] config)
    {
        var fields = ReadSpec(Parse(config)).Fields;
        return fields?.GetValueOrDefault("base_url") is string value
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == "https" && uri.Host.Equals("api.accapi.fun", StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort && uri.AbsolutePath.TrimEnd('/') == "/v1"
            && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>
    /// Accepts 1 to 4096 characters with no whitespace or control characters, so the key cannot
    /// contain line breaks.
    /// </summary>
    private static bool ValidAccapiKey(string key)
        => key.Length is > 0 and <= 4096 && !key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    /// <summary>
    /// Each policy key may be absent or must hold the one value compatible with a file-stored key:
    /// credentials store "file", forced login method "api", forced workspace id an empty string. A
    /// value of another type counts as disallowed.
    /// </summary>
    private static bool AccapiPoliciesAllow(TomlTable config)
        => (!config.TryGetValue("cli_auth_credentials_store", out var store) || store is string file && file == "file")
        && (!config.TryGetValue("forced_login_method", out var login) || login is string api && api == "api")
        && (!config.TryGetValue("forced_chatgpt_workspace_id", out var workspace) || workspace is string empty && empty == "");

    /// <summary>
    /// Swaps only the token value in a saved relay profile. The key is checked before the profile,
    /// so an invalid key is reported as an argument error.
    /// </summary>
    public static byte[] ReplaceAccapiKey(byte[] saved, string apiKey)
    {
        if (!ValidAccapiKey(apiKey)) throw new ArgumentException("API Key 格式无效：不能包含空白或控制字符，长度不能超过 4096。");
        if (!IsAccapiBearerConfiguration(saved)) throw new InvalidDataException("保存的中转站不是有效的 Key 配置，请先查看档案。");
        var text = new UTF8Encoding(false, true).GetString(saved);
        var provider = ProviderId(Parse(saved));
        // SetValue replaces the existing value span, since IsAccapiBearerConfiguration already
        // required the token entry to exist.
        return Encoding.UTF8.GetBytes(SetValue(text, new[] { "model_providers", provider, "experimental_bearer_token" }, apiKey));
    }

    /// <summary>
    /// Drops the two forced-login policy keys so that AccapiPoliciesAllow can pass, then delegates
    /// to CreateAccapi.
    /// </summary>
    public static byte[] CreateLauncherRelay(byte[] current, string apiKey)
    {
        // Parsing first rejects invalid or profile-enabled input before any text is removed.
        Parse(current);
        var text = new UTF8Encoding(false, true).GetString(current);
        text = RemoveValue(text, new[] { "forced_login_method" });
        text = RemoveValue(text, new[] { "forced_chatgpt_workspace_id" });
        var edited = Encoding.UTF8.GetBytes(text);
        // The intermediate bytes hold the edited configuration and are zeroed once CreateAccapi
        // returns or throws.
        try { return CreateAccapi(edited, apiKey); }
        finally { CryptographicOperations.ZeroMemory(edited); }
    }

    /// <summary>
    /// Points the config at the relay with the given key. The preserved-settings check runs against
    /// this method's input, so keys removed earlier by CreateLauncherRelay are not flagged.
    /// </summary>
    public static byte[] CreateAccapi(byte[] current, string apiKey)
    {
        if (!ValidAccapiKey(apiKey)) throw new ArgumentException("API Key 格式无效：不能包含空白或控制字符，长度不能超过 4096。");
        var original = Parse(current);
        if (!AccapiPoliciesAllow(original))
            throw new InvalidDataException("当前配置的凭据存储或登录策略不支持 accapi Key；未改变凭据策略。");
        var providers = original.TryGetValue("model_providers", out var existing)
            ? existing as TomlTable ?? throw new InvalidDataException("model_providers 不是表。")
            : new TomlTable();
        // Reuses the first provider whose base_url is exactly AccapiBaseUrl. FirstOrDefault over
        // the table's pairs yields a default pair with a null Key when nothing matches.
        var id = providers.FirstOrDefault(p => p.Value is TomlTable kv
            && kv.TryGetValue("base_url", out var url) && url is string value && value == AccapiBaseUrl).Key;
        // Otherwise a free id is picked: custom, then accapi, then accapi_2, accapi_3 and so on.
        // With custom and accapi both taken, the loop stops at accapi_2.
        if (id is null)
        {
            id = "custom";
            if (providers.ContainsKey(id))
            {
                id = "accapi";
                for (var suffix = 2; providers.ContainsKey(id); suffix++) id = "accapi_" + suffix;
            }
        }
        // A non-empty existing name is kept, and a new or unnamed provider gets a fixed display
        // name. The cast runs only for an id already present, which here is a provider matched as
        // a table above.
        var previousName = (providers.TryGetValue(id, out var previous) ? (TomlTable)previous : new TomlTable())
            .TryGetValue("name", out var name) ? name as string : null;
        var text = new UTF8Encoding(false, true).GetString(current);
        text = SetValue(text, new[] { "model_provider" }, id);
        text = EnsureProviderSection(text, id);
        // Fields are written one SetValue at a time, each re-parsing the text, so later inserts
        // see entries added by earlier ones.
        foreach (var field in new Dictionary<string, object?>
        {
            ["name"] = string.IsNullOrEmpty(previousName) ? "accapi.fun" : previousName,
            ["base_url"] = AccapiBaseUrl,
            ["wire_api"] = "responses",
            ["requires_openai_auth"] = false,
            ["experimental_bearer_token"] = apiKey
        })
            text = SetValue(text, new[] { "model_providers", id, field.Key }, field.Value);
        // Conflicting keys are cleared after the provider table exists, because
        // ClearBearerConflicts casts through model_providers.<id>.
        var result = Encoding.UTF8.GetBytes(ClearBearerConflicts(text, id));
        if (!IsAccapiBearerConfiguration(result))
        {
            // The rejected bytes contain the key, so they are zeroed before the exception.
            CryptographicOperations.ZeroMemory(result);
            throw new InvalidDataException("中转站配置校验失败。");
        }
        // The spec is read back from the result, so the written fields define what may differ from
        // the input tree.
        VerifyPreservedSettings(original, Parse(result), ReadSpec(Parse(result)));
        return result;
    }

    /// <summary>
    /// Decodes strictly, requires an error-free Tomlyn parse, then converts to the model. A profile
    /// key is accepted only when absent, null or a blank string; any other value is rejected
    /// because profile overrides are not handled.
    /// </summary>
    private static TomlTable Parse(byte[] content)
    {
        var text = new UTF8Encoding(false, true).GetString(content);
        if (Toml.Parse(text).HasErrors) throw new InvalidDataException("config.toml 格式无效。");
        var config = Toml.ToModel(text);
        if (config.TryGetValue("profile", out var profile) && profile is not null
            && (profile is not string name || !string.IsNullOrWhiteSpace(name)))
            throw new InvalidDataException("config.toml 已启用 profile，其覆盖关系尚未适配。");
        return config;
    }

    /// <summary>
    /// An absent model_provider means the default id. One that is present but not a string, or
    /// blank, is an error rather than a fallback.
    /// </summary>
    private static string ProviderId(TomlTable config)
    {
        if (!config.TryGetValue("model_provider", out var value)) return "openai";
        if (value is not string provider || string.IsNullOrWhiteSpace(provider))
            throw new InvalidDataException("model_provider 格式无效。");
        return provider;
    }

    /// <summary>
    /// Turns a config into the Spec of its active provider. Fields is null for the default provider
    /// without a provider table; otherwise it holds the type-checked subset of ProviderFields
    /// present.
    /// </summary>
    private static Spec ReadSpec(TomlTable config, bool? relayOfficialLogin = null)
    {
        // A non-null override selects guest or official relay mode, which the default provider
        // does not support. This is rejected first, including when model_provider is absent.
        if (relayOfficialLogin is not null && ProviderId(config) == "openai")
            throw new InvalidDataException("此档案使用官方提供方，不能以游客模式进入；请选择使用自定义提供方的账号或中转站。");
        // Without model_provider no fields are read, even if a provider table for the default id
        // exists. An explicit default id with such a table does get its fields read below.
        if (!config.ContainsKey("model_provider")) return new Spec("openai", null);
        var id = ProviderId(config);
        // A missing model_providers table or provider entry is tolerated only for the default id.
        if (!config.TryGetValue("model_providers", out var value))
            return id == "openai" ? new Spec(id, null) : throw new InvalidDataException("保存配置缺少目标提供方。");
        if (value is not TomlTable providers) throw new InvalidDataException("model_providers 不是表。");
        if (!providers.TryGetValue(id, out var found))
            return id == "openai" ? new Spec(id, null) : throw new InvalidDataException("保存配置缺少目标提供方。");
        if (found is not TomlTable provider) throw new InvalidDataException("目标提供方不是表。");

        var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var name in ProviderFields)
        {
            if (!provider.TryGetValue(name, out var field)) continue;
            if ((name == "requires_openai_auth" && field is not bool)
                || (name != "requires_openai_auth" && field is not string))
                throw new InvalidDataException("保存的提供方字段格式无效。");
            fields[name] = field;
        }
        // The override is applied after the type check, so a saved profile without the key still
        // gets it. ReadSpec(config, false) on a provider holding only base_url yields base_url
        // plus requires_openai_auth = false.
        if (relayOfficialLogin is not null) fields["requires_openai_auth"] = relayOfficialLogin.Value;
        return new Spec(id, fields);
    }

    /// <summary>
    /// Whitespace-only tokens do not count, so such a spec skips the conflict handling.
    /// </summary>
    private static bool HasBearer(Dictionary<string, object?> fields)
        => fields.GetValueOrDefault("experimental_bearer_token") is string value && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// env_key or auth in any form, a header entry that is not a table, or an Authorization header
    /// in either header table (case-insensitive) counts as a conflict.
    /// </summary>
    private static bool HasBearerConflicts(TomlTable provider)
    {
        if (provider.ContainsKey("env_key") || provider.ContainsKey("auth")) return true;
        foreach (var key in new[] { "http_headers", "env_http_headers" })
        {
            if (!provider.TryGetValue(key, out var value)) continue;
            if (value is not TomlTable table
                || table.Keys.Any(name => name.Equals("Authorization", StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    /// <summary>
    /// Strips in the text what HasBearerConflicts looks for. RemoveValue deletes env_key or auth as
    /// a plain entry line or, when written as a table, its header section and the dotted entries
    /// below it. A header entry that is not a table throws.
    /// </summary>
    private static string ClearBearerConflicts(string text, string provider)
    {
        foreach (var key in new[] { "env_key", "auth" })
            text = RemoveValue(text, new[] { "model_providers", provider, key });
        foreach (var key in new[] { "http_headers", "env_http_headers" })
        {
            // Re-parsed on each pass because earlier removals shifted offsets. The casts rely on
            // model_providers.<provider> existing, which Merge and CreateAccapi set up before
            // calling.
            var root = Toml.ToModel(text);
            if (((TomlTable)((TomlTable)root["model_providers"])[provider]).TryGetValue(key, out var value))
            {
                if (value is not TomlTable table) throw new InvalidDataException("提供方请求头不是表。");
                // ToArray snapshots the matching names before the text changes, and RemoveValue
                // re-parses for each removal.
                foreach (var name in table.Keys.Where(name => name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).ToArray())
                    text = RemoveValue(text, new[] { "model_providers", provider, key, name });
            }
        }
        return text;
    }

    /// <summary>
    /// Flattens a possibly dotted key into its segments, so a."b.c" becomes a and b.c.
    /// </summary>
    private static string[] KeyParts(KeySyntax key) => new[] { KeyText(key.Key) }
        .Concat(key.DotKeys.Select(part => KeyText(part.Key))).ToArray();

    /// <summary>
    /// Bare keys keep their raw text and quoted keys their decoded string value, so "name" and name
    /// give the same segment.
    /// </summary>
    private static string KeyText(BareKeyOrStringValueSyntax key) => key switch
    {
        BareKeySyntax bare => bare.Key.Text,
        StringValueSyntax value => value.Value,
        _ => throw new InvalidDataException("不支持的 TOML 键。")
    };

    /// <summary>
    /// Maps each key/value in the syntax tree, including those nested in inline tables, to its full
    /// path, and records table headers and inline tables as containers. Paths come from syntax
    /// alone, so tables implied only by dotted keys are not containers.
    /// </summary>
    private static (List<Entry> Entries, List<Container> Containers) Index(DocumentSyntax document)
    {
        var entries = new List<Entry>();
        var containers = new List<Container>();
        void Visit(KeyValueSyntax item, string[] parent)
        {
            var path = parent.Concat(KeyParts(item.Key)).ToArray();
            entries.Add(new Entry(path, item));
            // An inline table value is both an entry and a container, and its items get paths
            // beneath its key.
            if (item.Value is InlineTableSyntax inline)
            {
                containers.Add(new Container(path, null, inline));
                foreach (var child in inline.Items) Visit(child.KeyValue, path);
            }
        }
        foreach (var item in document.KeyValues) Visit(item, Array.Empty<string>());
        foreach (var table in document.Tables)
        {
            var path = KeyParts(table.Name);
            containers.Add(new Container(path, table, null));
            foreach (var item in table.Items) Visit(item, path);
        }
        return (entries, containers);
    }

    /// <summary>
    /// Ordinal, case-sensitive comparison of two key paths, segment by segment.
    /// </summary>
    private static bool Same(string[] a, string[] b) => a.SequenceEqual(b, StringComparer.Ordinal);

    /// <summary>
    /// Only bool, int and string can be written. Strings take Tomlyn's basic-string escaping, since
    /// JSON's surrogate-pair escapes for characters beyond the BMP are not valid TOML.
    /// </summary>
    private static string Scalar(object? value) => value switch
    {
        bool flag => flag ? "true" : "false",
        int number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        string text => TomlFormatHelper.ToString(text, TomlPropertyDisplayKind.Default),
        _ => throw new InvalidDataException("字段类型不受支持。")
    };

    /// <summary>
    /// Writes a key bare when it is non-empty and holds only ASCII letters, digits, underscore or
    /// hyphen, and quoted otherwise. custom stays bare while my provider is quoted.
    /// </summary>
    private static string Key(string value) => value.Length > 0 && value.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-')
        ? value : TomlFormatHelper.ToString(value, TomlPropertyDisplayKind.Default);

    /// <summary>
    /// Gives later inserts for a provider a place to go. Text is returned unchanged when the
    /// provider exists in the model or model_providers is an inline table, in which case SetValue
    /// inserts inside the braces. Otherwise a [model_providers.&lt;id&gt;] header is appended, and
    /// a non-table model_providers throws.
    /// </summary>
    internal static string EnsureProviderSection(string text, string provider, bool quoteProvider = false)
    {
        if (Toml.ToModel(text).TryGetValue("model_providers", out var value))
        {
            if (value is not TomlTable providers) throw new InvalidDataException("model_providers 不是表。");
            if (providers.ContainsKey(provider)) return text;
        }
        var container = Index(Toml.Parse(text)).Containers.Where(item => item.Inline is not null && Same(item.Path, new[] { "model_providers" }));
        if (container.Any()) return text;
        var newLine = text.Contains("\r\n") ? "\r\n" : "\n";
        // The separator leaves a blank line before the new header: "a = 1\n" gets one more
        // newline, "a = 1" gets two and empty text none. The newline style is CRLF if the text
        // contains any.
        var separator = text.Length == 0 ? "" : (text.EndsWith(newLine, StringComparison.Ordinal) ? newLine : newLine + newLine);
        return text + separator + "[model_providers." + (quoteProvider ? TomlFormatHelper.ToString(provider, TomlPropertyDisplayKind.Default) : Key(provider)) + "]" + newLine;
    }

    /// <summary>
    /// Sets one value by path. For an existing entry only the value span changes, keeping key,
    /// comments and spacing. A missing one goes into the deepest enclosing inline table or table
    /// header, or at the top level.
    /// </summary>
    internal static string SetValue(string text, string[] path, object? value)
    {
        var document = Toml.Parse(text);
        if (document.HasErrors) throw new InvalidDataException("config.toml 格式无效。");
        var index = Index(document);
        var entry = index.Entries.FirstOrDefault(item => Same(item.Path, path));
        if (entry is not null)
            return Apply(text, new Edit(entry.Syntax.Value.Span.Offset, entry.Syntax.Value.Span.Length, Scalar(value)));

        var parent = path.Take(path.Length - 1).ToArray();
        // The deepest container whose path is a prefix of the parent path, so for
        // [model_providers, x, name] a [model_providers.x] header wins over [model_providers].
        var context = index.Containers
            .Where(item => item.Path.Length <= parent.Length && parent.Take(item.Path.Length).SequenceEqual(item.Path))
            .OrderByDescending(item => item.Path.Length).FirstOrDefault();
        var newLine = text.Contains("\r\n") ? "\r\n" : "\n";
        if (context?.Inline is { } inline)
        {
            var remainder = path.Skip(context.Path.Length).ToArray();
            var replacement = Scalar(value);
            // Segments after the first become nested inline tables. With context model_providers
            // and path [model_providers, x, name], the remainder is [x, name] and the insertion
            // before the closing brace is x = { name = "v" }.
            for (var i = remainder.Length - 1; i > 0; i--) replacement = "{ " + Key(remainder[i]) + " = " + replacement + " }";
            var insertion = (inline.Items.Any() ? ", " : " ") + Key(remainder[0]) + " = " + replacement + " ";
            return Apply(text, new Edit(inline.CloseBrace.Span.Offset, 0, insertion));
        }
        // Inserts after the line of the table's last item, or after the header line when the table
        // is empty, using a dotted key relative to the table.
        if (context?.Table is { } table)
        {
            var last = table.Items.LastOrDefault();
            var insertion = last is null ? LineEnd(text, table.CloseBracket.Span.Offset + table.CloseBracket.Span.Length)
                : LineEnd(text, last.Value.Span.Offset + last.Value.Span.Length);
            var key = string.Join(".", path.Skip(context.Path.Length).Select(Key));
            // At the end of a text lacking a final newline, one is added first so the new entry
            // does not join the previous line.
            var prefix = insertion == text.Length && !text.EndsWith('\n') ? newLine : "";
            return Apply(text, new Edit(insertion, 0, prefix + key + " = " + Scalar(value) + newLine));
        }
        // Top-level keys go before the first table header, since anything after a header would
        // belong to that table.
        var topLevelInsert = document.Tables.Any() ? document.Tables.First().OpenBracket.Span.Offset : text.Length;
        var topLevelPrefix = topLevelInsert > 0 && text[topLevelInsert - 1] != '\n' ? newLine : "";
        return Apply(text, new Edit(topLevelInsert, 0, topLevelPrefix + string.Join(".", path.Select(Key)) + " = " + Scalar(value) + newLine));
    }

    /// <summary>
    /// Existing entries are handled from one parse, with value spans replaced from the highest
    /// offset down so that earlier offsets stay valid.
    /// </summary>
    internal static string SetValues(string text, params (string[] Path, object? Value)[] values)
    {
        var document = Toml.Parse(text);
        if (document.HasErrors) throw new InvalidDataException("config.toml 格式无效。");
        var index = Index(document).Entries;
        var edits = new List<Edit>();
        var missing = new List<(string[] Path, object? Value)>();
        foreach (var value in values)
        {
            var entry = index.FirstOrDefault(item => Same(item.Path, value.Path));
            if (entry is null) missing.Add(value);
            else edits.Add(new Edit(entry.Syntax.Value.Span.Offset, entry.Syntax.Value.Span.Length, Scalar(value.Value)));
        }
        foreach (var edit in edits.OrderByDescending(item => item.Offset)) text = Apply(text, edit);
        // Missing paths are inserted only after the replacements, one SetValue each, since inserts
        // shift the offsets the index recorded.
        foreach (var value in missing) text = SetValue(text, value.Path, value.Value);
        return text;
    }

    /// <summary>
    /// Removes one path. An existing entry goes with its whole line, or leaves its inline table
    /// with one adjoining comma. A path with no entry is treated as a table, and every header
    /// section and nested entry below it is deleted. An absent path leaves the text unchanged.
    /// </summary>
    private static string RemoveValue(string text, string[] path)
    {
        var document = Toml.Parse(text);
        var (entries, containers) = Index(document);
        var entry = entries.FirstOrDefault(item => Same(item.Path, path));
        if (entry is null)
        {
            var edits = new List<Edit>();
            var tables = document.Tables.ToArray();
            for (var i = 0; i < tables.Length; i++)
            {
                var name = KeyParts(tables[i].Name);
                // Matching sections include subtables, so removing [p.x] also takes [p.x.sub].
                // Each spans from its bracket to the next header or the end of text.
                if (name.Length >= path.Length && name.Take(path.Length).SequenceEqual(path))
                {
                    var start = tables[i].OpenBracket.Span.Offset;
                    var end = i + 1 < tables.Length ? tables[i + 1].OpenBracket.Span.Offset : text.Length;
                    edits.Add(new Edit(start, end - start, ""));
                }
            }
            foreach (var item in entries.Where(item => item.Path.Length > path.Length && item.Path.Take(path.Length).SequenceEqual(path)))
            {
                var valueStart = item.Syntax.Key.Span.Offset;
                // Entries inside a section already being removed are skipped so that edits never
                // overlap.
                if (edits.Any(edit => valueStart >= edit.Offset && valueStart < edit.Offset + edit.Length)) continue;
                var lineStart = text.LastIndexOf('\n', Math.Max(0, valueStart - 1));
                lineStart = lineStart < 0 ? 0 : lineStart + 1;
                var lineEnd = LineEnd(text, item.Syntax.Value.Span.Offset + item.Syntax.Value.Span.Length);
                edits.Add(new Edit(lineStart, lineEnd - lineStart, ""));
            }
            // Distinct uses record value equality to drop identical edits, and descending order
            // keeps the remaining offsets valid.
            foreach (var edit in edits.Distinct().OrderByDescending(edit => edit.Offset)) text = Apply(text, edit);
            return text;
        }
        // Finds the inline table holding the entry by reference equality of its syntax node.
        var inline = containers.Select(container => container.Inline)
            .FirstOrDefault(inline => inline is not null && inline.Items.Any(item => item.KeyValue == entry.Syntax));
        if (inline is not null)
        {
            var items = inline.Items.ToArray();
            var position = Array.FindIndex(items, item => item.KeyValue == entry.Syntax);
            var start = entry.Syntax.Key.Span.Offset;
            var end = entry.Syntax.Value.Span.Offset + entry.Syntax.Value.Span.Length;
            // A non-last item is cut up to the next key, taking its own comma, and the last item
            // from the previous comma. Removing b from { a = 1, b = 2 } deletes ", b = 2".
            if (items.Length > 1)
            {
                if (position < items.Length - 1) end = items[position + 1].KeyValue.Key.Span.Offset;
                else start = items[position - 1].Comma!.Span.Offset;
            }
            return Apply(text, new Edit(start, end - start, ""));
        }
        // Other entries are removed from the start of the key's line through the newline after the
        // value, which also takes a multi-line value and a trailing comment.
        var keyLineStart = text.LastIndexOf('\n', Math.Max(0, entry.Syntax.Key.Span.Offset - 1));
        keyLineStart = keyLineStart < 0 ? 0 : keyLineStart + 1;
        var keyLineEnd = LineEnd(text, entry.Syntax.Value.Span.Offset + entry.Syntax.Value.Span.Length);
        return Apply(text, new Edit(keyLineStart, keyLineEnd - keyLineStart, ""));
    }

    /// <summary>
    /// Position just past the next newline at or after offset, or the text length if there is none.
    /// Offsets beyond the end are clamped.
    /// </summary>
    private static int LineEnd(string text, int offset)
    {
        var end = text.IndexOf('\n', Math.Min(offset, text.Length));
        return end < 0 ? text.Length : end + 1;
    }

    /// <summary>
    /// Splices edit.Text over the span from Offset for Length characters.
    /// </summary>
    private static string Apply(string text, Edit edit)
        => text.Substring(0, edit.Offset) + edit.Text + text.Substring(edit.Offset + edit.Length);

    /// <summary>
    /// Target provider id with the connection fields to enforce. Null Fields means only the
    /// provider selection matters.
    /// </summary>
    private sealed record Spec(string Provider, Dictionary<string, object?>? Fields);
    /// <summary>
    /// Replaces Length characters at Offset, and a Length of 0 inserts.
    /// </summary>
    private sealed record Edit(int Offset, int Length, string Text);
    /// <summary>
    /// A key/value syntax node with its full path from the document root.
    /// </summary>
    private sealed record Entry(string[] Path, KeyValueSyntax Syntax);
    /// <summary>
    /// Index sets exactly one of Table or Inline.
    /// </summary>
    private sealed record Container(string[] Path, TableSyntaxBase? Table, InlineTableSyntax? Inline);
}

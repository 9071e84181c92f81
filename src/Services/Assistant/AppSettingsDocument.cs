using System.Text.Json;
using System.Text.Json.Nodes;

namespace LormeDor.Services.Assistant;

/// <summary>
/// appsettings.json as the setup edits it, addressed by configuration paths such as
/// "Notification:SmtpHost".
/// </summary>
public sealed class AppSettingsDocument
{
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly JsonObject _root;

    private AppSettingsDocument(JsonObject root)
    {
        _root = root;
    }

    /// <summary>A missing file gives an empty document; one that is not a JSON object throws.</summary>
    public static AppSettingsDocument Load(string path) =>
        new(File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path), NodeOptions,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject()
            : new JsonObject(NodeOptions));

    public JsonNode? Get(string key)
    {
        JsonNode? node = _root;
        foreach (var name in key.Split(':'))
        {
            node = node is JsonObject section ? section[name] : null;
        }

        return node;
    }

    /// <summary>The value's text, so a stored 587 reads "587"; null when the key is missing.</summary>
    public string? GetString(string key) => Get(key) is JsonValue value ? value.ToString() : null;

    /// <summary>Sets the value, creating the sections on its path that are missing.</summary>
    public void Set(string key, JsonNode? value)
    {
        var names = key.Split(':');
        var section = _root;
        foreach (var name in names[..^1])
        {
            if (section[name] is not JsonObject child)
            {
                section[name] = child = new JsonObject(NodeOptions);
            }

            section = child;
        }

        section[names[^1]] = value;
    }

    public void Save(string path) =>
        File.WriteAllText(path, _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}

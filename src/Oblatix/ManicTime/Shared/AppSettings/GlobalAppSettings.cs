/*
 * Layers per-scope JSON documents over the base configuration. A read takes the first non-null
 * value from the most specific scope down to global, then falls back to IConfiguration. Each
 * snapshot rereads global.json from disk and sees no other scope. Updaters are serialized by one
 * semaphore, held from creation until Dispose. An updater edits the last scope's in-memory
 * document and, on commit, writes it to disk and hands subscribers a fresh global snapshot.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Tenants;
using Oblatix.ManicTime.Shared.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Base settings (appsettings.json and the command line) plus one JSON document per settings
/// scope under "&lt;DataDir&gt;/settings" (global.json, user-&lt;id&gt;.json).
/// </summary>
public class GlobalAppSettings
{
    /// <summary>
    /// Every updater takes this single slot on creation and releases it on Dispose; an updater that
    /// is never disposed blocks all others.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly object _syncRoot = new();
    /// <summary>
    /// Guarded by _syncRoot; Commit copies the list under the lock so callbacks run outside it.
    /// </summary>
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

    public GlobalAppSettings(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(Configuration, [ReadScope(SettingsScopes.Global)]);

    /// <summary>
    /// Both arguments are ignored, so the result is the same as GetSnapshot().
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? tenantId, bool includeBaseSettings) => GetSnapshot();

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScopes.Global], cancellationToken);

    /// <summary>
    /// Edits the current user context's scope, or the global scope when there is none.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([UserContext.Current?.SettingsScope ?? SettingsScopes.Global], cancellationToken);

    /// <summary>
    /// Reads go through the given scopes, the last one first, then the global scope and the base
    /// settings; writes go to the last scope. Updaters are taken one at a time.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(IEnumerable<SettingsScope> scopes, CancellationToken cancellationToken = default)
    {
        var scopeList = scopes.ToList();
        // Global is forced to the front so reads always end at it. For example, [user-5] becomes
        // [global, user-5] and still writes to user-5, while an empty list becomes [global], which
        // is then also the write target.
        if (scopeList.Count == 0 || scopeList[0] != SettingsScopes.Global)
            scopeList.Insert(0, SettingsScopes.Global);

        // The files are read only after the lock is taken, so the documents reflect the last
        // commit.
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Updater(this, scopeList[^1], scopeList.Select(ReadScope).ToList());
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_syncRoot)
            _subscribers.Add(onChanged);
        return new Subscription(() => { lock (_syncRoot) _subscribers.Remove(onChanged); });
    }

    /// <summary>
    /// DataDir comes from base configuration only, since no documents are passed, so global.json
    /// cannot move the folder. A scope of type "User" with id 5 maps to user-5.json.
    /// </summary>
    private string GetScopePath(SettingsScope scope) =>
        Path.Combine(GetSnapshot(Configuration).DataDir(), "settings",
            scope == SettingsScopes.Global ? "global.json" : $"{scope.Type.ToLowerInvariant()}-{scope.Id}.json");

    private static IGlobalAppSettingsSnapshot GetSnapshot(IConfiguration configuration) => new Snapshot(configuration, []);

    private JObject ReadScope(SettingsScope scope)
    {
        var path = GetScopePath(scope);
        // A missing file reads as an empty document; a file that cannot be parsed throws.
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    private void Commit(SettingsScope scope, JObject document)
    {
        var path = GetScopePath(scope);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, document.ToString());

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_syncRoot)
            subscribers = _subscribers.ToArray();
        // Subscribers get a fresh global snapshot even when a user scope was committed.
        var snapshot = GetSnapshot();
        foreach (var subscriber in subscribers)
            subscriber(snapshot);
    }

    private static JToken? SelectToken(JObject document, string key)
    {
        JToken? token = document;
        // Walks one property per dotted part; a non-object along the way yields null, so "a.b"
        // against {"a":5} is absent.
        foreach (var part in key.Split('.'))
            token = (token as JObject)?[part];
        return token;
    }

    private static T Get<T>(IConfiguration configuration, IReadOnlyList<JObject> documents, string key)
    {
        for (var i = documents.Count - 1; i >= 0; i--)
        {
            var token = SelectToken(documents[i], key);
            // An explicit JSON null counts as absent, so the next lower scope or the base settings
            // answer.
            if (token != null && token.Type != JTokenType.Null)
                return token.ToObject<T>()!;
        }

        // Base configuration uses ':' as its separator, so "Multitenancy.Enabled" becomes
        // "Multitenancy:Enabled". A section with neither a value nor children gives default(T).
        var section = configuration.GetSection(key.Replace('.', ':'));
        return section.Value == null && !section.GetChildren().Any() ? default! : section.Get<T>()!;
    }

    private class Snapshot(IConfiguration configuration, IReadOnlyList<JObject> documents) : IGlobalAppSettingsSnapshot
    {
        public T Get<T>(string key) => GlobalAppSettings.Get<T>(configuration, documents, key);

        public string AuthenticationType() => Get<string>("AuthenticationType") ?? "ManicTime";

        public bool MultitenancyEnabled() => Get<bool>("Multitenancy.Enabled");
    }

    private class Updater(GlobalAppSettings owner, SettingsScope scope, List<JObject> documents) : IGlobalAppSettingsUpdater
    {
        private bool _disposed;
        /// <summary>
        /// Writes target the last document, which belongs to the scope the updater was created for.
        /// </summary>
        private JObject Target => documents[^1];

        public T Get<T>(string key) => GlobalAppSettings.Get<T>(owner.Configuration, documents, key);

        public void Set(string key, object? value)
        {
            var parts = key.Split('.');
            var parent = Target;
            foreach (var part in parts[..^1])
            {
                // A missing or non-object intermediate is replaced by an empty object, so
                // Set("a.b", 1) on {"a":5} gives {"a":{"b":1}}.
                if (parent[part] is not JObject child)
                    parent[part] = child = new JObject();
                parent = child;
            }

            // A null value is stored as explicit JSON null, which Get treats as absent.
            parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSettings.Serializer);
        }

        /// <summary>
        /// Removes the key from the target document only, so a value in a lower scope or the base
        /// settings is still read afterwards; a missing parent makes this a no-op.
        /// </summary>
        public void Delete(string key)
        {
            var parts = key.Split('.');
            (SelectToken(Target, string.Join('.', parts[..^1])) as JObject ?? (parts.Length == 1 ? Target : null))?.Remove(parts[^1]);
        }

        /// <summary>
        /// Lists only the target document's own top-level keys, not inherited ones.
        /// </summary>
        public IEnumerable<string> GetAllRootKeys() => Target.Properties().Select(p => p.Name).ToArray();

        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // Runs synchronously, and the token is not used.
            owner.Commit(scope, Target);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Keeps a second Dispose from releasing the semaphore twice.
            if (_disposed)
                return;
            _disposed = true;
            owner._updateLock.Release();
        }
    }

    private class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

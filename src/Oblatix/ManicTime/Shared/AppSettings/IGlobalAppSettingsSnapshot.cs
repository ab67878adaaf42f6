namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads a dotted path ("a.b.c") from the scoped JSON documents, then from the base settings.
    /// </summary>
    T Get<T>(string key);

    string AuthenticationType();

    bool MultitenancyEnabled();
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T Get<T>(string key);

    void Set(string key, object? value);

    void Delete(string key);

    IEnumerable<string> GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken = default);
}

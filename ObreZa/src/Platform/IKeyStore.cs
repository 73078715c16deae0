namespace ObreZa.Platform;

/// <summary>Where the OpenAI key is kept.</summary>
public interface IKeyStore
{
    Task<string?> ReadAsync();
    Task WriteAsync(string key);
    Task DeleteAsync();
}

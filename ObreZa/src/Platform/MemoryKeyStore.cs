/*
 * An IKeyStore that keeps the key in one field in memory, starting from the constructor's value.
 */
namespace ObreZa.Platform
{
    public sealed class MemoryKeyStore(string? key = null) : IKeyStore
    {
        string? _key = key;

        public Task<string?> ReadAsync() => Task.FromResult(_key);
        public Task WriteAsync(string key) { _key = key; return Task.CompletedTask; }
        public Task DeleteAsync() { _key = null; return Task.CompletedTask; }
    }
}

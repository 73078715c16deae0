/*
 * Stores the key in the desktop keyring through SecretService as UTF-8 bytes under one fixed pair
 * of attributes, which lookup, store and delete all use to find the same item; KeyStoreException
 * reports a store that did not succeed.
 */
using System.Security;
using System.Text;

namespace ObreZa.Platform
{
    public sealed class KeyStoreException(string message) : Exception(message);

    public sealed class SecretServiceKeyStore : IKeyStore
    {
        static readonly Dictionary<string, string> Attributes = new()
        {
            ["application"] = "ObreZa",
            ["purpose"] = "openai-api-key",
        };

        public async Task<string?> ReadAsync()
        {
            var bytes = await SecretService.LookupAsync(Attributes).ConfigureAwait(false);
            // A missing or empty secret reads as null.
            return bytes is { Length: > 0 } ? Encoding.UTF8.GetString(bytes) : null;
        }

        public async Task WriteAsync(string key)
        {
            var ok = await SecretService.StoreAsync(
                "ObreZa OpenAI API key", Attributes, Encoding.UTF8.GetBytes(key)).ConfigureAwait(false);
            if (!ok) throw new KeyStoreException("no keyring, or it stayed locked");
        }

        public Task DeleteAsync() => SecretService.DeleteAsync(Attributes);
    }
}

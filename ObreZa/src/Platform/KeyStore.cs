/*
 * Keeps the API key in a static cache in front of a replaceable IKeyStore backend, the keyring one
 * by default. Each load, write or delete updates the cache and then raises Changed, so listeners
 * read Key or Masked afterwards.
 */
namespace ObreZa.Platform
{
    /// <summary>
    /// Where the OpenAI key lives: the system keyring unless <see cref="Current"/> is replaced.
    /// </summary>
    public static class KeyStore
    {
        static string? s_key;
        public static event Action? Changed;

        /// <summary>The actual key, once <see cref="LoadAsync"/> has run; otherwise null.</summary>
#pragma warning disable CA1508  // CA's flow over async Tasks has this backwards: the one call site reads the key AFTER the await that may set it.
        public static string? Key => s_key;
#pragma warning restore CA1508

        public static string? Masked
        {
            get { var key = s_key; return key is null ? null : Core.KeyText.Mask(key); }
        }

        public static async Task LoadAsync()
        {
            try
            {
                var key = (await Current.ReadAsync().ConfigureAwait(false))?.Trim();
                // A blank key loads as null, and any failure is logged and also leaves null, yet
                // Changed still fires.
                s_key = key is { Length: > 0 } ? key : null;
            }
            catch (Exception e) { App.Log(e); s_key = null; }

            Changed?.Invoke();
        }

        public static async Task WriteAsync(string key)
        {
            key = key.Trim();
            await Current.WriteAsync(key).ConfigureAwait(false);
            // The cache changes only after the backend has stored the key; a failed write throws
            // without raising Changed.
            s_key = key;
            Changed?.Invoke();
        }

        public static async Task DeleteAsync()
        {
            await Current.DeleteAsync().ConfigureAwait(false);
            s_key = null;
            Changed?.Invoke();
        }

        public static IKeyStore Current { get; set; } = new SecretServiceKeyStore();
    }
}

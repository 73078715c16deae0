/*
 * Reads, writes and deletes secrets in the desktop's Secret Service over the D-Bus session bus,
 * with items found by string attribute dictionaries. Each public method first checks that the
 * service name has an owner or can be activated, and otherwise returns null, false or nothing.
 * LookupAsync and StoreAsync open a "plain" session, use its path to fetch or create the secret,
 * and close it in a finally block. Locked collections or items go through UnlockAsync. Any step
 * the desktop must confirm goes through PromptAsync, which waits for the prompt's Completed
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>
/// org.freedesktop.secrets client. Attribute-keyed items; locked items are
/// unlocked through the desktop's prompt.
/// </summary>
public static class SecretService
{
    private const string Service = "org.freedesktop.secrets";
    private const string ServicePath = "/org/freedesktop/secrets";
    private const string ServiceInterface = "org.freedesktop.Secret.Service";

    /// <summary>
    /// Returns the value of the first item that matches the attributes, in the order the service
    /// lists them. Returns null when the service is unavailable or nothing matches, even after an
    /// unlock attempt.
    /// </summary>
    public static async Task<byte[]?> LookupAsync(Dictionary<string, string> attributes)
    {
        if (!await Bus.HasOwnerAsync(Service) && !await CanActivateAsync()) return null;
        // The session is opened before the try, so the finally only ever closes a session that
        // exists; if opening fails, the exception propagates to the caller.
        string session = await OpenSessionAsync();
        try
        {
            // SearchItems replies with two object-path arrays, unlocked matches first and locked
            // ones second, and they are read in that order.
            var (unlocked, locked) = await Bus.CallAsync<(ObjectPath[] Unlocked, ObjectPath[] Locked)>(
                Service, ServicePath, ServiceInterface, "SearchItems", "a{ss}",
                new BodyWriter((ref MessageWriter w) => WriteAttributes(ref w, attributes)),
                static (m, _) =>
                {
                    var r = m.GetBodyReader();
                    return (r.ReadArrayOfObjectPath(), r.ReadArrayOfObjectPath());
                });
            var items = unlocked.Select(p => p.ToString()).ToList();
            // Unlocking is tried only when there are no unlocked matches. For example, zero
            // unlocked and two locked matches send both paths to UnlockAsync, and whatever paths
            // it reports back become the candidates.
            if (items.Count == 0 && locked.Length != 0)
                // Found, but locked: ask the desktop to unlock it.
                items.AddRange(await UnlockAsync(locked.Select(p => p.ToString()).ToArray()));
            if (items.Count == 0) return null;
            // GetSecret takes the session path and replies with a (oayays) struct. Because the
            // session uses the "plain" algorithm, the value bytes are the unencrypted secret.
            return await Bus.CallAsync<byte[]>(Service, items[0], "org.freedesktop.Secret.Item",
                "GetSecret", "o",
                new BodyWriter((ref MessageWriter w) => w.WriteObjectPath(session)),
                static (m, _) =>
                {
                    var r = m.GetBodyReader();
                    // The reply body is a struct, so the reader aligns to the struct boundary
                    // before reading its fields; the trailing content-type string is never read.
                    r.AlignStruct();
                    r.ReadObjectPath();           // session
                    r.ReadArrayOfByte();          // parameters
                    return r.ReadArrayOfByte();   // value
                });
        }
        finally { await CloseSessionAsync(session); }
    }

    /// <summary>
    /// Returns true once the item exists. Returns false when the service is unavailable, the
    /// default collection stays locked, or the service returns "/" for both the item and the
    /// prompt.
    /// </summary>
    public static async Task<bool> StoreAsync(string label, Dictionary<string, string> attributes, byte[] secret)
    {
        if (!await Bus.HasOwnerAsync(Service) && !await CanActivateAsync()) return false;
        string collection = await Bus.CallAsync<string>(Service, ServicePath, ServiceInterface,
            "ReadAlias", "s", new BodyWriter((ref MessageWriter w) => w.WriteString("default")),
            static (m, _) => m.GetBodyReader().ReadObjectPathAsString());
        // ReadAlias replies "/" when no collection holds the "default" alias; the alias object
        // path is then used as the collection instead.
        if (collection == "/") collection = "/org/freedesktop/secrets/aliases/default";
        // An empty list means the collection was not unlocked (the prompt was dismissed, timed
        // out, or reported nothing), so nothing is written.
        if ((await UnlockAsync(new[] { collection })).Count == 0) return false;
        string session = await OpenSessionAsync();
        try
        {
            // CreateItem takes a property dictionary, the secret struct and a replace flag, and
            // replies with the new item path and a prompt path.
            var (item, prompt) = await Bus.CallAsync<(string Item, string Prompt)>(Service, collection,
                "org.freedesktop.Secret.Collection", "CreateItem", "a{sv}(oayays)b",
                new BodyWriter((ref MessageWriter w) =>
                {
                    var props = w.WriteDictionaryStart();
                    w.WriteDictionaryEntryStart();
                    w.WriteString("org.freedesktop.Secret.Item.Label");
                    w.WriteVariantString(label);
                    w.WriteDictionaryEntryStart();
                    w.WriteString("org.freedesktop.Secret.Item.Attributes");
                    // The Attributes property is a variant holding a{ss}, so the variant's
                    // signature is written before the dictionary body.
                    w.WriteSignature("a{ss}");
                    WriteAttributes(ref w, attributes);
                    w.WriteDictionaryEnd(props);
                    w.WriteStructureStart();
                    w.WriteObjectPath(session);
                    // Secret struct: the session, empty parameters (a plain session needs none),
                    // the secret bytes and the content type.
                    w.WriteArray(Array.Empty<byte>());
                    w.WriteArray(secret);
                    w.WriteString("application/octet-stream");
                    // Replace is true, so an existing item with the same attributes is overwritten
                    // instead of being duplicated.
                    w.WriteBool(true);
                }),
                static (m, _) =>
                {
                    var r = m.GetBodyReader();
                    return (r.ReadObjectPathAsString(), r.ReadObjectPathAsString());
                });
            // A real item path means the item was created at once. Otherwise a non-"/" prompt must
            // be completed first, and "/" for both means failure.
            if (item != "/") return true;
            if (prompt == "/") return false;
            // Any completion that is not dismissed counts as success; the prompt's result value is
            // not inspected.
            return await PromptAsync(prompt) is not null;
        }
        finally { await CloseSessionAsync(session); }
    }

    /// <summary>
    /// Deletes every matching item, locked ones included, one at a time. A prompt's outcome is
    /// ignored, and bus errors propagate to the caller.
    /// </summary>
    public static async Task DeleteAsync(Dictionary<string, string> attributes)
    {
        if (!await Bus.HasOwnerAsync(Service) && !await CanActivateAsync()) return;
        var (unlocked, locked) = await Bus.CallAsync<(ObjectPath[] Unlocked, ObjectPath[] Locked)>(
            Service, ServicePath, ServiceInterface, "SearchItems", "a{ss}",
            new BodyWriter((ref MessageWriter w) => WriteAttributes(ref w, attributes)),
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                return (r.ReadArrayOfObjectPath(), r.ReadArrayOfObjectPath());
            });
        foreach (var obj in unlocked.Concat(locked))
        {
            string prompt = await Bus.CallAsync<string>(Service, obj.ToString(), "org.freedesktop.Secret.Item",
                "Delete", null, null,
                static (m, _) => m.GetBodyReader().ReadObjectPathAsString());
            if (prompt != "/") await PromptAsync(prompt); // cancel or confirm via the desktop
        }
    }

    /// <summary>
    /// Writes the attributes as a D-Bus a{ss} dictionary, the body shared by SearchItems and
    /// CreateItem.
    /// </summary>
    private static void WriteAttributes(ref MessageWriter w, Dictionary<string, string> attributes)
    {
        var dict = w.WriteDictionaryStart();
        foreach (var (key, value) in attributes)
        {
            w.WriteDictionaryEntryStart();
            w.WriteString(key);
            w.WriteString(value);
        }
        w.WriteDictionaryEnd(dict);
    }

    /// <summary>
    /// Lets a service that is not running yet count as available if the bus can start it on demand;
    /// any bus error counts as not activatable.
    /// </summary>
    private static async Task<bool> CanActivateAsync()
    {
        try
        {
            var names = await Bus.CallAsync<string[]>("org.freedesktop.DBus", "/org/freedesktop/DBus",
                "org.freedesktop.DBus", "ListActivatableNames", null, null,
                static (m, _) => m.GetBodyReader().ReadArrayOfString());
            return names.Contains(Service);
        }
        catch { return false; }
    }

    /// <summary>
    /// Requests the "plain" algorithm with an empty-string input. The reply is a variant output,
    /// which is skipped, followed by the session path.
    /// </summary>
    private static Task<string> OpenSessionAsync() =>
        Bus.CallAsync<string>(Service, ServicePath, ServiceInterface, "OpenSession", "sv",
            new BodyWriter((ref MessageWriter w) =>
            {
                w.WriteString("plain");
                w.WriteVariantString("");
            }),
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                r.ReadVariantValue();
                return r.ReadObjectPathAsString();
            });

    private static async Task CloseSessionAsync(string session)
    {
        // Errors are swallowed so that a failed close cannot replace the result or exception of
        // the caller's try block.
        try { await Bus.CallAsync(Service, session, "org.freedesktop.Secret.Session", "Close", null, null); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Unlock objects; if the desktop must prompt, await completion. Returns
    /// the paths that were unlocked.
    /// </summary>
    private static async Task<List<string>> UnlockAsync(string[] objects)
    {
        // Unlock replies with the paths unlocked immediately and a prompt path, where "/" means no
        // prompt is needed.
        var (unlocked, prompt) = await Bus.CallAsync<(List<string> Unlocked, string Prompt)>(Service,
            ServicePath, ServiceInterface, "Unlock", "ao",
            new BodyWriter((ref MessageWriter w) => w.WriteArray(objects.Select(o => new ObjectPath(o)).ToArray())),
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                return (r.ReadArrayOfObjectPath().Select(p => p.ToString()).ToList(), r.ReadObjectPathAsString());
            });
        if (prompt == "/") return unlocked;
        // If the prompt is dismissed or times out, only the immediately unlocked paths are
        // returned.
        if (await PromptAsync(prompt) is not { } v) return unlocked;
        try
        {
            // The Completed result arrives as a variant; nested variants are unwrapped until an
            // array is reached, and each of its object paths is appended.
            VariantValue value = v;
            while (value.Type == VariantValueType.Variant) value = value.GetVariantValue();
            if (value.Type == VariantValueType.Array)
                for (int i = 0; i < value.Count; i++)
                    unlocked.Add(value.GetItem(i).GetObjectPathAsString());
        }
        catch { /* unexpected result shape */ }
        return unlocked;
    }

    /// <summary>
    /// Run a prompt and await Completed. Null when the prompt is dismissed or
    /// not completed within five minutes.
    /// </summary>
    private static async Task<VariantValue?> PromptAsync(string prompt)
    {
        DBusConnection bus = Bus.Session;
        var done = new TaskCompletionSource<(bool Dismissed, VariantValue Result)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The Completed signal is watched before Prompt is called, so a signal sent right away is
        // not missed; the watch is disposed when the method returns.
        using var watch = await bus.WatchSignalAsync(
            Service, prompt, "org.freedesktop.Secret.Prompt", "Completed",
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                return (r.ReadBool(), r.ReadVariantValue());
            },
            (ex, v) =>
            {
                if (ex is not null) done.TrySetException(ex);
                else done.TrySetResult(v);
            },
            null, false, ObserverFlags.None);
        // The empty string is the window id, so the prompt is not tied to any parent window.
        await Bus.CallAsync(Service, prompt, "org.freedesktop.Secret.Prompt", "Prompt", "s",
            new BodyWriter((ref MessageWriter w) => w.WriteString("")));
        // On timeout this returns null; the delay is not cancelled, and nothing dismisses the
        // prompt.
        if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(5))) != done.Task) return null;
        var (dismissed, result) = await done.Task;
        // A dismissal yields null, so callers treat a cancelled prompt the same as a timeout.
        return dismissed ? (VariantValue?)null : result;
    }
}

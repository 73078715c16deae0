using System.Linq;
using ObreZa.Core.Shortcuts;
using ObreZa.Foundation;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>
/// The desktop's own account of ObreZa's shortcuts, through the GlobalShortcuts portal:
/// it hands the compositor a preferred trigger, asks the user to approve it, and then
/// reports what is actually bound.
///
/// Here the desktop owns the keys, and `Bound` is refreshed every time it changes.
/// </summary>
public sealed class PortalShortcuts : IAsyncDisposable
{
    const string Portal = "org.freedesktop.portal.Desktop";
    const string PortalPath = "/org/freedesktop/portal/desktop";
    const string Interface = "org.freedesktop.portal.GlobalShortcuts";
    /// <summary>
    /// A custom delegate because the writer is passed by ref, which Action and Func cannot express.
    /// </summary>
    delegate void RequestBody(ref MessageWriter writer, string token);

    readonly DBusConnection _bus;
    int _token;

    public event Action<string>? Activated;
    public event Action<string>? Deactivated;
    public event Action<IReadOnlyList<BoundShortcut>>? Changed;

    /// <summary>What the desktop reports right now: bound shortcuts with their triggers.</summary>
    public IReadOnlyList<BoundShortcut> Bound { get; private set; } = [];

    /// <summary>The session handle, which the portal's signals carry.</summary>
    string _session = "";
    string? _lastTraced; // de-duplicates the trace below: one line per distinct kind, not per press
    readonly List<IDisposable> _watches = [];
    static Task<string?>? s_registration;

    /// <summary>Both shortcuts are bound with triggers: the one case where the portal alone is trustworthy.</summary>
    public bool BothBound =>
        Bound.Count(b => b.Id is Shortcut.DictateId or Shortcut.TranslateId && b.Trigger is not null) == 2;

    private PortalShortcuts(DBusConnection bus) => _bus = bus;

    /// <summary>Whether the desktop offers the portal at all.</summary>
    public static async Task<bool> AvailableAsync()
    {
        // Any failure, including the portal not being there at all, counts as unavailable, and so
        // does a version below 1.
        try { return (await Bus.GetPropertyAsync(Portal, PortalPath, Interface, "version").ConfigureAwait(false)).GetUInt32() >= 1; }
        catch (Exception) { return false; }
    }

    /// <summary>Registers, opens a session and starts listening; null where the desktop offers
    /// no portal or refuses the session.</summary>
    public static async Task<PortalShortcuts?> ConnectAsync()
    {
        // Registration comes before the session is opened, so that the portal identifies the
        // session below by the registered id. A failed registration does not stop the connection.
        await RegisterAppIdAsync().ConfigureAwait(false);
        if (!await AvailableAsync().ConfigureAwait(false)) return null;
        var portal = new PortalShortcuts(Bus.Session);
        try
        {
            var (code, results) = await portal.RequestAsync("CreateSession", "a{sv}", static (ref MessageWriter w, string token) =>
            {
                var options = w.WriteDictionaryStart();
                w.WriteDictionaryEntryStart();
                w.WriteString("handle_token");
                w.WriteVariantString(token);
                w.WriteDictionaryEntryStart();
                w.WriteString("session_handle_token");
                w.WriteVariantString($"obreza{Environment.ProcessId}");
                w.WriteDictionaryEnd(options);
            }).ConfigureAwait(false);
            // Any non-zero code ends here, whether the portal refused or RequestAsync timed out
            // with 2.
            if (code != 0 || results?.SessionHandle is not { } session) return null;
            portal._session = session;
            // Signals are watched before the list is read, so a change that lands between the two
            // is still seen.
            await portal.WatchAsync().ConfigureAwait(false);
            portal.Bound = await portal.ListAsync().ConfigureAwait(false);
            AppTrace.Write("portal: session " + portal._session + "; the desktop keeps " + Describe(portal.Bound));
            return portal;
        }
        catch (Exception e)
        {
            App.Log(e);
            return null;
        }
    }

    /// <summary>Offers both shortcuts with their preferred triggers, waits for the user's
    /// answer and returns what the desktop then keeps bound.</summary>
    public async Task<IReadOnlyList<BoundShortcut>> BindAsync(Shortcut dictate, Shortcut translate, string dictateLabel, string translateLabel)
    {
        // The user answers a dialog here, so the wait is ten minutes rather than the 20-second
        // default.
        var (code, results) = await RequestAsync("BindShortcuts", "oa(sa{sv})sa{sv}", (ref MessageWriter w, string token) =>
        {
            w.WriteObjectPath(_session);
            var shortcuts = w.WriteArrayStart(DBusType.Struct);
            // The ids must match the ones BothBound counts.
            foreach (var (id, label, shortcut) in new[] { (Shortcut.DictateId, dictateLabel, dictate), (Shortcut.TranslateId, translateLabel, translate) })
            {
                w.WriteStructureStart();
                w.WriteString(id);
                var map = w.WriteDictionaryStart();
                w.WriteDictionaryEntryStart();
                w.WriteString("description");
                w.WriteVariantString(label);
                w.WriteDictionaryEntryStart();
                w.WriteString("preferred_trigger");
                w.WriteVariantString(shortcut.PortalTrigger);
                w.WriteDictionaryEnd(map);
            }
            w.WriteArrayEnd(shortcuts);
            w.WriteString(""); // no parent window to be modal of
            var options = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart();
            w.WriteString("handle_token");
            w.WriteVariantString(token);
            w.WriteDictionaryEnd(options);
        }, TimeSpan.FromMinutes(10)).ConfigureAwait(false);

        // When the portal gives no list (on cancellation, failure or timeout), the desktop is
        // asked directly, so Bound still reflects what it keeps. Changed is raised either way.
        Bound = code == 0 && results?.Shortcuts is { } list ? list : await ListAsync().ConfigureAwait(false);
        AppTrace.Write($"portal: BindShortcuts answered {code}; bound {Describe(Bound)}");
        Changed?.Invoke(Bound);
        return Bound;
    }

    async Task<IReadOnlyList<BoundShortcut>> ListAsync()
    {
        var (code, results) = await RequestAsync("ListShortcuts", "oa{sv}", (ref MessageWriter w, string token) =>
        {
            w.WriteObjectPath(_session);
            var options = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart();
            w.WriteString("handle_token");
            w.WriteVariantString(token);
            w.WriteDictionaryEnd(options);
        }).ConfigureAwait(false);
        // Every failure reads as "nothing bound", never as an exception.
        return code == 0 && results?.Shortcuts is { } list ? list : [];
    }

    static List<BoundShortcut> ReadShortcuts(ref Reader reader)
    {
        var shortcuts = new List<BoundShortcut>();
        var arrayEnd = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(arrayEnd))
        {
            reader.AlignStruct();
            var id = reader.ReadString();
            var trigger = "";
            var options = reader.ReadDictionaryStart();
            while (reader.HasNext(options))
            {
                var key = reader.ReadString();
                // Every value is read, even for keys that are ignored, so the reader stays aligned
                // for the next entry. If trigger_description repeats, the last one wins.
                var value = ReadVariantText(ref reader);
                if (key == "trigger_description") trigger = value;
            }
            shortcuts.Add(new BoundShortcut(id, trigger));
        }
        return shortcuts;
    }

    /// <summary>Takes a variant of unknown type apart: text comes back, anything else is skipped.</summary>
    static string ReadVariantText(ref Reader reader)
    {
        // Anything other than text goes to Skip, which throws on type codes it does not list.
        var signature = reader.ReadSignatureAsString();
        switch (signature)
        {
            case "s": return reader.ReadString();
            case "o": return reader.ReadObjectPathAsString();
            case "g": return reader.ReadSignatureAsString();
        }
        Skip(ref reader, signature);
        return "";
    }

    static void Skip(ref Reader reader, string signature)
    {
        // The loop steps one complete type at a time. For "a{sv}i" it goes from 0 to 5, then from
        // 5 to 6.
        for (var i = 0; i < signature.Length; i = TypeEnd(signature, i))
        {
            switch (signature[i])
            {
                case 'y': reader.ReadByte(); break;
                case 'b': reader.ReadBool(); break;
                case 'n': reader.ReadInt16(); break;
                case 'q': reader.ReadUInt16(); break;
                case 'i': reader.ReadInt32(); break;
                case 'u' or 'h': reader.ReadUInt32(); break;
                case 'x': reader.ReadInt64(); break;
                case 't': reader.ReadUInt64(); break;
                case 'd': reader.ReadDouble(); break;
                case 's': reader.ReadString(); break;
                case 'o': reader.ReadObjectPathAsString(); break;
                case 'g': reader.ReadSignatureAsString(); break;
                case 'v': Skip(ref reader, reader.ReadSignatureAsString()); break;
                case 'a':
                    // The element's first type code sets the alignment, and the array's length
                    // prefix lets the whole body be passed over unread.
                    var arrayEnd = reader.ReadArrayStart((DBusType)signature[i + 1]);
                    reader.SkipTo(arrayEnd);
                    break;
                case '(': case '{':
                    reader.AlignStruct();
                    // This strips the brackets and skips the members. For "(si)" at 0, TypeEnd is
                    // 4, so Substring(1, 2) gives "si". Dictionary entries align the same way
                    // structs do.
                    Skip(ref reader, signature.Substring(i + 1, TypeEnd(signature, i) - 1 - i - 1));
                    break;
                default: throw new NotSupportedException($"D-Bus type '{signature[i]}'");
            }
        }
    }

    /// <summary>One past the end of the single complete type starting at <paramref name="at"/>.</summary>
    static int TypeEnd(string signature, int at)
    {
        // An array ends where its element type ends. For "aa{sv}", TypeEnd(0) resolves to
        // TypeEnd(2), which returns 6.
        if (signature[at] == 'a') return TypeEnd(signature, at + 1);
        if (signature[at] is not ('(' or '{')) return at + 1;
        // Both bracket kinds share one depth counter, so "({sv})" closes only at the final ')'.
        var depth = 0;
        for (var i = at; i < signature.Length; i++)
        {
            if (signature[i] is '(' or '{') depth++;
            else if (signature[i] is ')' or '}' && --depth == 0) return i + 1;
        }
        throw new FormatException("Unbalanced D-Bus signature " + signature);
    }

    sealed record Results(string? SessionHandle, List<BoundShortcut>? Shortcuts);

    static (uint Code, Results? Results) ReadResponse(Message message)
    {
        var body = message.GetBodyReader();
        var code = body.ReadUInt32();
        string? session = null;
        List<BoundShortcut>? shortcuts = null;
        var results = body.ReadDictionaryStart();
        while (body.HasNext(results))
        {
            var key = body.ReadString();
            if (key == "shortcuts")
            {
                var signature = body.ReadSignatureAsString();
                // Only the exact expected signature is parsed. Anything else is skipped and leaves
                // Shortcuts null, which callers treat as "no list".
                if (signature == "a(sa{sv})") shortcuts = ReadShortcuts(ref body);
                else Skip(ref body, signature);
            }
            else
            {
                // Keys nothing reads: still consumed, or the next read path is off.
                var value = ReadVariantText(ref body);
                // ReadVariantText takes both 's' and 'o', so the handle is read whichever of the
                // two types it arrives as.
                if (key == "session_handle") session = value;
            }
        }
        return (code, new Results(session, shortcuts));
    }

    /// <summary>The portal identifies callers by application id, read from the caller's
    /// cgroup: a normally launched process is not sandboxed and has none, so the user's
    /// request dialog would then carry no name at all. Best effort, once: under a sandbox
    /// the host does the assigning.</summary>
    public static Task<string?> RegisterAppIdAsync() =>
        s_registration ??= RegisterAsync();

    /// <summary>
    /// This runs at most once per process through s_registration. Later callers get the same task
    /// and the same outcome.
    /// </summary>
    static async Task<string?> RegisterAsync()
    {
        try
        {
            await Bus.CallAsync(Portal, PortalPath, "org.freedesktop.host.portal.Registry", "Register",
                "sa{sv}", (ref MessageWriter w) =>
                {
                    w.WriteString("com.belsarel.ObreZa");
                    w.WriteDictionaryEnd(w.WriteDictionaryStart());
                }).ConfigureAwait(false);
            // Null means registered. Otherwise the bus error's message comes back instead of being
            // thrown.
            return null;
        }
        catch (DBusExceptionBase e) { return e.Message; }
    }

    static string Describe(IReadOnlyList<BoundShortcut> bound) =>
        bound.Count == 0
            ? "none"
            : string.Join(", ", bound.Select(b => $"{b.Id} \"{b.Description}\" ({b.Trigger?.ToString() ?? "no trigger"})"));

    /// <summary>Listens for presses, releases and binding changes on this session.</summary>
    async Task WatchAsync()
    {
        foreach (var member in new[] { "Activated", "Deactivated" })
        {
            _watches.Add(await _bus.WatchSignalAsync(Portal, PortalPath, Interface, member,
                static (m, _) => { var r = m.GetBodyReader(); return (Session: r.ReadObjectPathAsString(), Id: r.ReadString()); },
                (error, signal) =>
                {
                    // A press or release whose body cannot be read is dropped without a trace.
                    if (error is not null) return;
                    // Consecutive repeats are traced once, so holding a chord down does not flood
                    // the trace; signals of another session are marked as such and ignored.
                    if (Interlocked.Exchange(ref _lastTraced, member + signal.Id) != member + signal.Id)
                        AppTrace.Write($"portal: {member} {signal.Id}" +
                            (signal.Session == _session ? "" : " (another session)"));
                    // The trace above also runs for other sessions, so _lastTraced moves on even
                    // for signals that are ignored.
                    if (signal.Session != _session) return;
                    if (member == "Activated") Activated?.Invoke(signal.Id);
                    else Deactivated?.Invoke(signal.Id);
                }, null, false, ObserverFlags.None).ConfigureAwait(false));
        }
        _watches.Add(await _bus.WatchSignalAsync(Portal, PortalPath, Interface, "ShortcutsChanged",
            static (m, _) => { var r = m.GetBodyReader(); return (Session: r.ReadObjectPathAsString(), Shortcuts: ReadShortcuts(ref r)); },
            (error, signal) =>
            {
                if (error is not null) { AppTrace.Write("portal: ShortcutsChanged unreadable: " + error.Message); return; }
                if (signal.Session != _session) return;
                // The signal carries the full list, so Bound is replaced wholesale rather than
                // merged.
                Bound = signal.Shortcuts;
                AppTrace.Write("portal: ShortcutsChanged; bound " + Describe(Bound));
                Changed?.Invoke(Bound);
            }, null, false, ObserverFlags.None).ConfigureAwait(false));
    }

    async Task<(uint Code, Results? Results)> RequestAsync(string method, string signature, RequestBody body, TimeSpan? wait = null)
    {
        // Tokens are unique within the process: with process id 4321, the third request uses
        // "obreza4321_3".
        var token = $"obreza{Environment.ProcessId}_{Interlocked.Increment(ref _token)}";
        // The answer arrives on a per-call Request path, where the sender lives inside the
        // path itself: the only place to hear it is that path, and that path can only be
        // named once the sender has been.
        var sender = (_bus.UniqueName ?? "").TrimStart(':').Replace('.', '_');
        // A unique name ":1.42" becomes "1_42", giving .../request/1_42/obreza4321_3.
        var request = $"/org/freedesktop/portal/desktop/request/{sender}/{token}";
        // Continuations run asynchronously, so the awaiting code does not run inside the bus's
        // signal callback.
        var answer = new TaskCompletionSource<(uint Code, Results? Results)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The watch is in place before the method is called, so a Response sent straight after the
        // call cannot slip past unheard.
        using (await _bus.WatchSignalAsync(Portal, request, "org.freedesktop.portal.Request", "Response",
            static (m, _) => ReadResponse(m),
            (error, response) =>
            {
                AppTrace.Write("portal: " + method + " answered " + (error is null ? response.Code.ToString() : "unreadably: " + error.Message));
                if (error is null) answer.TrySetResult(response);
                else answer.TrySetException(error);
            }, null, false, ObserverFlags.None).ConfigureAwait(false))
        {
            var handle = await Bus.CallAsync(Portal, PortalPath, Interface, method, signature,
                (ref MessageWriter writer) => body(ref writer, token), static (m, _) => m.GetBodyReader().ReadObjectPathAsString()).ConfigureAwait(false);
            // The answer is asynchronous by design, and a dialog waits on a human; but a
            // daemon that swallows a method's answer simply never answers. A request is
            // given its answer the way a message is given its reply.
            if (handle != request)
                AppTrace.Write($"portal: {method} answers on {handle}, not {request}");
            // A timeout is reported as 2, the portal's code for a request that ended some other
            // way, so callers treat it as a plain non-success.
            if (await Task.WhenAny(answer.Task, Task.Delay(wait ?? TimeSpan.FromSeconds(20))).ConfigureAwait(false)
                != answer.Task)
                return (2, new Results(null, null));
            return await answer.Task.ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Watches are released first, so no signal callbacks run while the session closes.
        foreach (var watch in _watches) watch.Dispose();
        _watches.Clear();
        // Without a session handle there is nothing to close.
        if (_session.Length == 0) return;
        try
        {
            await Bus.CallAsync(Portal, _session, "org.freedesktop.portal.Session", "Close", null, null).ConfigureAwait(false);
        }
        catch (DBusExceptionBase) { } // gone already, which is what was asked
    }
}

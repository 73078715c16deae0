// Stand-in for the desktop's GlobalShortcuts portal (xdg-desktop-portal) on a session bus, written from
// its caller ObreZa/src/Platform/PortalShortcuts.cs. Requests answer through the Request object's
// Response signal; binds approve the preferred triggers (--refuse: code 1). Stdin: press <id>, release <id>, quit.
using Tmds.DBus.Protocol;

var address = DBusAddress.Session ?? throw new InvalidOperationException("No DBUS_SESSION_BUS_ADDRESS");
using var bus = new DBusConnection(address);
await bus.ConnectAsync();
var portal = new FakePortal(bus, args.Contains("--refuse"));
bus.AddMethodHandler(portal);
if (!await bus.TryRequestNameAsync(FakePortal.Name)) { Console.Error.WriteLine("name taken"); return 1; }
Console.WriteLine($"serving {FakePortal.Name} on {address}" + (args.Contains("--refuse") ? ", refusing binds" : ""));
// Continuations above may run on the bus's reading loop: leave it before blocking on stdin.
await Task.Yield();
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words is ["quit"]) return 0;
    if (words is ["press" or "release", var id]) portal.Emit(words[0] == "press" ? "Activated" : "Deactivated", id);
}
// Without standard input (started with '&'), it serves until the bus goes away.
await bus.DisconnectedAsync();
return 0;

sealed class FakePortal(DBusConnection bus, bool refuse) : IPathMethodHandler
{
    public const string Name = "org.freedesktop.portal.Desktop";
    const string Root = "/org/freedesktop/portal/desktop";
    const string Shortcuts = "org.freedesktop.portal.GlobalShortcuts";

    // Session handle → its bound shortcuts.
    readonly Dictionary<string, List<(string Id, string, string Trigger)>> _sessions = [];
    string? _last;
    int _tokens;

    public string Path => Root;
    public bool HandlesChildPaths => true;

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var m = context.Request;
        var (path, iface, member) = (m.PathAsString, m.InterfaceAsString, m.MemberAsString);
        Console.WriteLine($"{iface}.{member} on {path} from {m.SenderAsString}");
        var reader = m.GetBodyReader();
        // Request and session handles carry the caller's unique name: ":1.42" → "1_42".
        var sender = (m.SenderAsString ?? "").TrimStart(':').Replace('.', '_');
        lock (_sessions)
        {
            switch (iface, member)
            {
                case ("org.freedesktop.portal.Session", "Close") when _sessions.Remove(path!):
                case ("org.freedesktop.host.portal.Registry", "Register") when path == Root:
                    Reply(context, null);
                    return default;
                // No Request object is served, so Request.Close on a request handle gets
                // UnknownObject here, while the portal's Request interface has a Close method.
                case (_, _) when path != Root:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownObject", path);
                    return default;
                case ("org.freedesktop.DBus.Properties", "Get"):
                    if (reader.ReadString() != Shortcuts || reader.ReadString() != "version")
                        context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", "No such property");
                    else Reply(context, "v", (ref MessageWriter w) => w.WriteVariantUInt32(1));
                    return default;
                case ("org.freedesktop.DBus.Properties", "GetAll"):
                    var all = reader.ReadString() == Shortcuts;
                    Reply(context, "a{sv}", (ref MessageWriter w) =>
                    {
                        var d = w.WriteDictionaryStart();
                        if (all) { w.WriteDictionaryEntryStart(); w.WriteString("version"); w.WriteVariantUInt32(1); }
                        w.WriteDictionaryEnd(d);
                    });
                    return default;
                case (Shortcuts, "CreateSession"):
                {
                    var options = reader.ReadDictionaryOfStringToVariantValue();
                    var session = $"{Root}/session/{sender}/{Token(options, "session_handle_token")}";
                    _sessions[session] = [];
                    _last = session;
                    Answer(context, sender, options, 0, (ref MessageWriter w) => { w.WriteDictionaryEntryStart(); w.WriteString("session_handle"); w.WriteVariantString(session); });
                    return default;
                }
                case (Shortcuts, "BindShortcuts" or "ListShortcuts"):
                {
                    var session = reader.ReadObjectPathAsString();
                    List<(string, string, string)>? offered = member == "BindShortcuts" ? [] : null;
                    if (offered is not null)
                    {
                        var array = reader.ReadArrayStart(DBusType.Struct);
                        while (reader.HasNext(array))
                        {
                            reader.AlignStruct();
                            var id = reader.ReadString();
                            var map = reader.ReadDictionaryOfStringToVariantValue();
                            offered.Add((id, Text(map, "description"), Accelerator(Text(map, "preferred_trigger"))));
                        }
                        reader.ReadString(); // parent window
                    }
                    var options = reader.ReadDictionaryOfStringToVariantValue();
                    if (!_sessions.TryGetValue(session, out var bound)) { context.ReplyError("org.freedesktop.portal.Error.NotFound", session); return default; }
                    // Binds are settled at once, with the preferred triggers, or refused as a
                    // whole under --refuse, so Response follows the reply straight away; the
                    // portal can first let the user confirm or choose triggers.
                    var code = offered is not null && refuse ? 1u : 0u;
                    if (code == 0 && offered is not null) { bound.Clear(); bound.AddRange(offered); }
                    var list = bound.ToList();
                    Answer(context, sender, options, code, (ref MessageWriter w) =>
                    {
                        if (code != 0) return;
                        w.WriteDictionaryEntryStart(); w.WriteString("shortcuts"); w.WriteSignature("a(sa{sv})"); WriteShortcuts(ref w, list);
                    });
                    Console.WriteLine($"  {code}: " + string.Join(", ", list.Select(s => s.Id + " " + s.Trigger)));
                    if (code == 0 && offered is not null) Signal(Root, Shortcuts, "ShortcutsChanged", "oa(sa{sv})", (ref MessageWriter w) => { w.WriteObjectPath(session); WriteShortcuts(ref w, list); });
                    return default;
                }
            }
        }
        context.ReplyUnknownMethodError();
        return default;
    }

    // Activated or Deactivated for the last session opened: (o session, s id, t timestamp, a{sv} options).
    public void Emit(string member, string id)
    {
        string? session;
        lock (_sessions) session = _last;
        // Activation follows standard input and goes to the last session created, even for an id
        // that was never bound; the portal signals the session whose bound shortcut was used.
        if (session is null) return;
        Signal(Root, Shortcuts, member, "osta{sv}", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session); w.WriteString(id); w.WriteUInt64((ulong)Environment.TickCount64); w.WriteDictionaryEnd(w.WriteDictionaryStart());
        });
        Console.WriteLine($"{member} {id}");
    }

    delegate void Body(ref MessageWriter writer);

    static void Reply(MethodContext context, string? signature, Body? body = null)
    {
        if (context.NoReplyExpected) return;
        var writer = context.CreateReplyWriter(signature);
        try { body?.Invoke(ref writer); context.Reply(writer.CreateMessage()); }
        finally { writer.Dispose(); }
    }

    // Replies with the Request handle, then answers on it with Response(u code, a{sv} results).
    void Answer(MethodContext context, string sender, Dictionary<string, VariantValue> options, uint code, Body results)
    {
        var request = $"{Root}/request/{sender}/{Token(options, "handle_token")}";
        Reply(context, "o", (ref MessageWriter w) => w.WriteObjectPath(request));
        Signal(request, "org.freedesktop.portal.Request", "Response", "ua{sv}", (ref MessageWriter w) =>
        {
            w.WriteUInt32(code);
            var d = w.WriteDictionaryStart(); results(ref w); w.WriteDictionaryEnd(d);
        });
    }

    void Signal(string path, string iface, string member, string signature, Body body)
    {
        var writer = bus.GetMessageWriter();
        try { writer.WriteSignalHeader(null, path, iface, member, signature); body(ref writer); bus.TrySendMessage(writer.CreateMessage()); }
        finally { writer.Dispose(); }
    }

    string Token(Dictionary<string, VariantValue> options, string key) =>
        options.TryGetValue(key, out var v) ? v.GetString() : $"fakeportal{Interlocked.Increment(ref _tokens)}";

    static string Text(Dictionary<string, VariantValue> map, string key) =>
        map.TryGetValue(key, out var v) ? v.GetString() : "";

    // The trigger as a desktop describes it: "CTRL+LOGO+space" → "<Control><Super>space".
    static string Accelerator(string trigger) => string.Concat(trigger.Split('+').Select((p, i) => i == trigger.Count(c => c == '+') ? p
        : "<" + p.ToUpperInvariant() switch { "CTRL" => "Control", "LOGO" => "Super", "ALT" => "Alt", "SHIFT" => "Shift", _ => p } + ">"));

    static void WriteShortcuts(ref MessageWriter w, List<(string, string, string)> list)
    {
        var array = w.WriteArrayStart(DBusType.Struct);
        foreach (var (id, description, trigger) in list)
        {
            w.WriteStructureStart();
            w.WriteString(id);
            var map = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart(); w.WriteString("description"); w.WriteVariantString(description);
            w.WriteDictionaryEntryStart(); w.WriteString("trigger_description"); w.WriteVariantString(trigger);
            w.WriteDictionaryEnd(map);
        }
        w.WriteArrayEnd(array);
    }
}

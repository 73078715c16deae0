/*
 * Registers the app with the IBus daemon as a component offering one input engine, answers the
 * daemon's D-Bus calls that create, focus and destroy instances of that engine, and commits text
 * into whichever instance a client has focused. ConnectAsync finds the bus address, connects,
 * installs the factory and engine handlers and registers the component. ActivateAsync then makes
 * our engine the global one and polls Field until a client focuses an instance. The handlers run
 * on the D-Bus dispatcher and write per-instance state into _engines, which Field, Commit and
 * ActivateAsync read from other threads. A shared focus generation ties each IBusField to one
 * focus, so Commit refuses fields that went stale. DeactivateAsync, RecoverAsync and DisposeAsync
 * hand the global engine back, with the Remember and Remembered callbacks keeping track of it
 * across runs.
 */
using System.Collections.Concurrent;
using ObreZa.Foundation;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform
{
    /// <summary>
    /// Our own input method, as an IBus engine. Text reaches the focused field as committed
    /// text, not as key events, so nothing here depends on the compositor's keymap.
    /// </summary>
    internal sealed class IBusInput : IAsyncDisposable
    {
        /// <summary>The engine's name, as registered with IBus.</summary>
        public const string EngineName = "obreza";

        /// <summary>
        /// Called with keyval, keycode and state for every ProcessKeyEvent on any of our instances,
        /// focused or not; state carries ReleaseMask on a release. Returning true consumes the key,
        /// and an exception it throws is traced and the key passes on.
        /// </summary>
        public Func<uint, uint, uint, bool>? KeyFilter { get; set; }

        /// <summary>
        /// Receives diagnostic lines about engines, focus, caret, content type and engine
        /// hand-over; when null, nothing is traced.
        /// </summary>
        public Action<string>? Trace { get; set; }

        /// <summary>
        /// Completes when the D-Bus connection closes; ConnectOnPoolAsync sets it to that
        /// connection's DisconnectedAsync task before any handler is installed.
        /// </summary>
        public Task Disconnected { get; private set; } = Task.CompletedTask;
        /// <summary>
        /// Name of the component that WriteComponent registers with IBus.
        /// </summary>
        const string ComponentName = "com.belsarel.ObreZa";
        const string BusName = "org.freedesktop.IBus";
        const string BusPath = "/org/freedesktop/IBus";
        const string BusInterface = "org.freedesktop.IBus";
        const string FactoryPath = "/org/freedesktop/IBus/Factory";
        const string FactoryInterface = "org.freedesktop.IBus.Factory";
        const string EngineRoot = "/org/freedesktop/IBus/Engine";
        const string EngineInterface = "org.freedesktop.IBus.Engine";
        const string ServiceInterface = "org.freedesktop.IBus.Service";
        const string Properties = "org.freedesktop.DBus.Properties";

        /// <summary>The engine given back when the one before ours is not known.</summary>
        public const string FallbackEngine = "xkb:us::eng";

        /// <summary>Input purposes of the ContentType property that mark secret fields.</summary>
        public const uint PurposePassword = 8, PurposePin = 9;

        /// <summary>The private hint of the ContentType property.</summary>
        public const uint HintPrivate = 2048;

        /// <summary>The release bit of an IBus key event.</summary>
        public const uint ReleaseMask = 1 << 30;
        /// <summary>
        /// Connection that carries our handlers; DisposeAsync disposes it, after which IBus picks
        /// another engine.
        /// </summary>
        readonly DBusConnection _bus;
        /// <summary>
        /// Kept so DisposeAsync can open a second, handler-free connection to the same daemon once
        /// this one is disposed.
        /// </summary>
        readonly string? _address;
        /// <summary>
        /// Engine instances by object path, added by CreateEngine and removed by Destroy;
        /// concurrent because the dispatcher writes it while other threads read it.
        /// </summary>
        readonly ConcurrentDictionary<string, EngineState> _engines = new();
        /// <summary>
        /// Last number used in an engine path, so the first instance is EngineRoot/1.
        /// </summary>
        int _nextEngine;
        /// <summary>
        /// Shared focus counter: each unfocused-to-focused transition of any instance takes the
        /// next value, so generations grow across all instances and ActivateAsync can tell a focus
        /// that came after its snapshot.
        /// </summary>
        int _generation;
        /// <summary>
        /// Engine to give back, set by ActivateAsync and taken at most once by DeactivateAsync
        /// through Interlocked.Exchange.
        /// </summary>
        string? _restore;

        /// <summary>
        /// State of one engine instance IBus created through the factory; EngineHandler writes it,
        /// and Field copies it into an IBusField.
        /// </summary>
        sealed class EngineState(string path)
        {
            public readonly string Path = path;

            /// <summary>Written from the D-Bus dispatcher while <see cref="ActivateAsync"/> polls
            /// it on the thread pool.</summary>
            public volatile bool Focused;

            /// <summary>Bumped at every transition from unfocused to focused.</summary>
            public int Generation;
            /// <summary>
            /// ContentType purpose and hints as last set by the client; both stay 0 until a Set
            /// arrives.
            /// </summary>
            public uint Purpose;
            public uint Hints;
            /// <summary>
            /// Client name from the last FocusInId; it stays null until one arrives, and a plain
            /// FocusIn leaves the earlier name in place.
            /// </summary>
            public string? Client;

            /// <summary>Caret rectangle of the last <c>SetCursorLocation</c>.</summary>
            public (int X, int Y, int W, int H)? Caret;
        }
        /// <summary>Raised when the caret of the focused field moves.</summary>
        public Action? CaretMoved { get; set; }

        IBusInput(DBusConnection bus, string? address)
        {
            _bus = bus;
            _address = address;
        }

        /// <summary>
        /// IBUS_ADDRESS from the environment, or from the address file IBus writes at startup.
        /// A file whose daemon pid no longer runs is skipped.
        /// </summary>
        public static string? FindAddress()
        {
            // A non-empty IBUS_ADDRESS wins outright; the address files are read only without it.
            var env = Environment.GetEnvironmentVariable("IBUS_ADDRESS");
            if (env is { Length: > 0 }) return env;

            // Files are tried in the order AddressFiles yields them; the first with an address and
            // a live or unknown daemon pid is used, and an IOException moves on to the next file.
            foreach (var file in AddressFiles())
            {
                try
                {
                    if (!File.Exists(file)) continue;

                    string? address = null;
                    // A missing or unparsable pid stays 0, which turns off the liveness check
                    // below.
                    var pid = 0;
                    foreach (var line in File.ReadLines(file))
                    {
                        if (line.StartsWith("IBUS_ADDRESS=", StringComparison.Ordinal))
                            address = line["IBUS_ADDRESS=".Length..].Trim();
                        else if (line.StartsWith("IBUS_DAEMON_PID=", StringComparison.Ordinal))
                            _ = int.TryParse(line["IBUS_DAEMON_PID=".Length..], out pid);
                    }

                    if (address is not { Length: > 0 }) continue;
                    if (pid > 0 && !Directory.Exists("/proc/" + pid)) continue;  // a crashed daemon's file
                    return address;
                }
                catch (IOException) { }
            }

            return null;
        }

        static IEnumerable<string> AddressFiles()
        {
            // When IBUS_ADDRESS_FILE is set, it is the only candidate.
            var file = Environment.GetEnvironmentVariable("IBUS_ADDRESS_FILE");
            if (file is { Length: > 0 }) { yield return file; yield break; }

            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME counts only when it is an absolute path; otherwise the home folder's
            // .config is used.
            var root = config is { Length: > 0 } && Path.IsPathRooted(config)
                ? config
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");

            var machine = MachineId();
            // Without a machine id no file name can be built, so nothing is yielded.
            if (machine is null) yield break;
            var folder = Path.Combine(root, "ibus", "bus");

            // Wayland first.
            var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
            if (wayland is { Length: > 0 })
                yield return Path.Combine(folder, machine + "-unix-" + wayland);

            var display = Environment.GetEnvironmentVariable("DISPLAY");
            if (display is { Length: > 0 })
            {
                // The file name is machine-host-number: DISPLAY ":1.0" has its colon at index 0,
                // so host is "unix", and number "1.0" is cut at the dot to "1"; "box:2" gives
                // "box-2"; a value with no colon gives "unix-0".
                var colon = display.IndexOf(':');
                var host = colon > 0 ? display[..colon] : "unix";
                var number = colon >= 0 ? display[(colon + 1)..] : "0";
                var dot = number.IndexOf('.');
                if (dot >= 0) number = number[..dot];
                yield return Path.Combine(folder, $"{machine}-{host}-{number}");
            }
        }

        static string? MachineId()
        {
            // The first existing file with non-empty trimmed content wins; an IOException moves on
            // to the next path.
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0) return id;
                }
                catch (IOException) { }
            }
            return null;
        }

        /// <exception cref="Exception"/>
        public static Task<IBusInput?> ConnectAsync(string? address = null) =>
            Task.Run(() => ConnectOnPoolAsync(address ?? FindAddress()));

        /// <summary>
        /// A missing address or a failed connect returns null; only a failed RegisterComponent
        /// throws. ConnectAsync runs all of this, FindAddress included, through Task.Run on the
        /// thread pool.
        /// </summary>
        static async Task<IBusInput?> ConnectOnPoolAsync(string? address)
        {
            if (address is null) return null;

            DBusConnection bus = new(address);

            try { await bus.ConnectAsync().ConfigureAwait(false); }
            catch (Exception) { bus.Dispose(); return null; }

            var input = new IBusInput(bus, address)
            {
                Disconnected = bus.DisconnectedAsync(),
            };

            // The handlers are in place before RegisterComponent, so calls IBus makes after
            // registration find them.
            bus.AddMethodHandler(new FactoryHandler(input));
            bus.AddMethodHandler(new EngineHandler(input));

            // The component struct travels wrapped in a variant, hence the "v" signature.
            // A failing registration closes the connection, with its handlers, before it throws.
            try
            {
                await input.CallAsync(BusName, "RegisterComponent",
                    "v", (ref MessageWriter writer) => WriteComponent(ref writer)).ConfigureAwait(false);
            }
            catch (Exception) { bus.Dispose(); throw; }

            return input;
        }

        /// <summary>
        /// The engine IBus is using now, or null if it cannot be read.
        /// </summary>
        public async Task<string?> GlobalEngineAsync()
        {
            try
            {
                // Reads the GlobalEngine property through the standard Properties.Get call; a
                // D-Bus error gives null, while other exceptions propagate.
                return await _bus
                    .CallMethodAsync(
                        Build(Properties, "Get", "ss", (ref MessageWriter writer) =>
                        {
                            writer.WriteString(BusInterface);
                            writer.WriteString("GlobalEngine");
                        }),
                        (message, _) => ReadEngineName(message), null)
                    .ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            }
            catch (DBusExceptionBase) { return null; }
        }

        /// <summary>
        /// The reply is a variant holding the serialized IBusEngineDesc, possibly wrapped in
        /// further variants: the loop reads signatures until one is not "v", which is the struct's
        /// own; the type name and the attachment dictionary are then skipped, and the next string
        /// is the engine's name.
        /// </summary>
        static string? ReadEngineName(Message message)
        {
            var reader = message.GetBodyReader();
            while (reader.ReadSignatureAsString() == "v") { }
            reader.AlignStruct();
            reader.ReadString();
            reader.SkipTo(reader.ReadDictionaryStart());
            return reader.ReadString();
        }

        /// <summary>
        /// D-Bus errors propagate to the caller; DeactivateAsync and RecoverAsync catch them.
        /// </summary>
        public Task SetGlobalEngineAsync(string name) =>
            CallAsync(BusInterface, "SetGlobalEngine", "s", (ref MessageWriter writer) => writer.WriteString(name));

        /// <summary>
        /// Make our engine the global one. The engine that was active before ours is remembered
        /// and given back with <see cref="DeactivateAsync"/>.
        /// </summary>
        /// <returns>Our field, or null if IBus does not route to us.</returns>
        public async Task<IBusField?> ActivateAsync(TimeSpan wait)
        {
            var before = await GlobalEngineAsync().ConfigureAwait(false);
            // An engine of ours, or none, is not worth restoring, so the one remembered from an
            // earlier run, or FallbackEngine, is used instead. Example: before is EngineName after
            // a run that ended mid-dictation, with nothing remembered, so _restore becomes
            // FallbackEngine.
            _restore = before is not null and not EngineName ? before : (Remembered?.Invoke() ?? FallbackEngine);
            // Recorded before the switch, so a run that ends from here on still knows what to give
            // back.
            Remember?.Invoke(_restore);
            Trace?.Invoke("global engine before: " + (before ?? "none"));

            // The generation is read before the switch, so only focuses that arrive after it
            // satisfy the wait below; a field that stays focused from earlier keeps its older
            // generation.
            int generation = Volatile.Read(in _generation);
            await SetGlobalEngineAsync(EngineName).ConfigureAwait(false);

            long deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
            // Polls Field every 5 ms. A new-generation field returns as soon as its client is
            // named, or once the deadline has passed, even without a client; with no such field
            // the deadline gives null. A client named "fake" gives null as well.
            while (true)
            {
                var field = Field;
                if (field is not null && field.Generation > generation &&
                    (field.Client is not null || Environment.TickCount64 > deadline))
                    return field.Client == "fake" ? null : field;

                if (Environment.TickCount64 > deadline) return null;
                await Task.Delay(5).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Give the previous engine back, if <see cref="ActivateAsync"/> took it.
        /// </summary>
        public async Task DeactivateAsync()
        {
            // Exchange lets only one caller take the engine, so repeated or concurrent calls give
            // it back once.
            var engine = Interlocked.Exchange(ref _restore, null);
            if (engine is null) return;

            try
            {
                await SetGlobalEngineAsync(engine).ConfigureAwait(false);
                // The record is cleared only after success, so a failed hand-back stays remembered
                // for RecoverAsync.
                Remember?.Invoke(null);
            }
            catch (DBusExceptionBase dbusException) { Trace?.Invoke("could not give " + engine + " back: " + dbusException.Message); }
        }

        /// <summary>
        /// Records the engine to give back should this run end during a dictation, or clears
        /// it with null once it has been given back.
        /// </summary>
        public Action<string?>? Remember { get; set; }

        /// <summary>The engine recorded through <see cref="Remember"/>, if any.</summary>
        public Func<string?>? Remembered { get; set; }

        /// <summary>
        /// Gives back an engine left behind by an earlier run and returns true only when it set
        /// one. IBus on ours with nothing remembered gives FallbackEngine; IBus reporting none
        /// gives the remembered engine, if any; any other engine is left alone.
        /// </summary>
        public async Task<bool> RecoverAsync()
        {
            var kept = Remembered?.Invoke();
            var now = await GlobalEngineAsync().ConfigureAwait(false);

            // Ours, or none: give the remembered one back. Any other engine was chosen by the
            // user and is left alone.
            var give = now == EngineName ? kept ?? FallbackEngine : now == null ? kept : null;
            if (give is null or EngineName)
            {
                // A record is dropped here only when IBus already reports an engine other than
                // ours, since that choice makes it stale.
                if (kept is not null && now is not null && now != EngineName)
                    Remember?.Invoke(null);
                return false;
            }

            try
            {
                await SetGlobalEngineAsync(give).ConfigureAwait(false);
                Remember?.Invoke(null);
                Trace?.Invoke($"gave {give} back after an earlier run ended during a dictation (IBus had {now ?? "none"})");
                return true;
            }
            catch (DBusExceptionBase dbusException) { Trace?.Invoke("could not give " + give + " back: " + dbusException.Message); return false; }
        }

        /// <summary>The field a client has focused, or null.</summary>
        public IBusField? Field
        {
            get
            {
                // Returns a snapshot of the first focused instance the enumeration meets; the copy
                // does not follow later updates, and when several instances are focused, which one
                // comes first is not fixed.
                foreach (var engine in _engines.Values)
                    if (engine.Focused)
                        return new IBusField(engine.Path, engine.Generation, engine.Purpose, engine.Hints, engine.Client, engine.Caret);
                return null;
            }
        }
        /// <summary>Commits text to the field, as long as its engine is still focused and has
        /// not been refocused since.</summary>
        public bool Commit(IBusField field, string text)
        {
            // A field goes stale when its instance is destroyed, loses focus, or is focused again
            // after losing it, which gives a new generation; then nothing is sent and the result
            // is false.
            if (!_engines.TryGetValue(field.EnginePath, out var engine) ||
                !engine.Focused || engine.Generation != field.Generation)
                return false;

            var writer = _bus.GetMessageWriter();
            try
            {
                // CommitText goes out as a signal from the instance's path with no destination,
                // its body a variant holding the serialized text; the result is false when the
                // connection does not take the message.
                writer.WriteSignalHeader(null, engine.Path, EngineInterface, "CommitText", "v");
                WriteText(ref writer, text);
                return _bus.TrySendMessage(writer.CreateMessage());
            }
            finally { writer.Dispose(); }
        }

        public async ValueTask DisposeAsync()
        {
            string? keep = null;

            // Failures of the hand-back or of the read are swallowed so the connection is always
            // disposed; keep then stays null and the second step is skipped.
            try
            {
                await DeactivateAsync().ConfigureAwait(false);
                // keep is the engine IBus reports after the hand-back, which closing our
                // connection may make IBus leave.
                keep = await GlobalEngineAsync().ConfigureAwait(false);
            }
            catch (Exception) { }

            var address = _address;
            _bus.Dispose();

            // With our connection gone IBus picks another engine on its own. Set the one we
            // kept again on a second connection, once IBus has moved away from it.
            if (keep is null or EngineName) return;
            try
            {
                // address is non-null for every instance, since ConnectOnPoolAsync returns before
                // constructing one when it is null.
                using var plain = new DBusConnection(address!);
                await plain.ConnectAsync().ConfigureAwait(false);

                // Polls up to 20 times, 25 ms apart (about half a second), on the handler-free
                // connection; the first time IBus reports anything but keep, keep is set again. If
                // IBus never moves away, nothing is set.
                for (int i = 0; i < 20; i++)
                {
                    await Task.Delay(25).ConfigureAwait(false);
                    var now = await EngineOn(plain).ConfigureAwait(false);
                    if (now != keep)
                    {
                        await plain.CallMethodAsync(BuildOn(plain, BusName, "SetGlobalEngine", "s",
                            (ref MessageWriter writer) => writer.WriteString(keep!))).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
                        Trace?.Invoke($"set {keep} again after leaving IBus (it had {now ?? "none"})");
                        return;
                    }
                }
            }
            catch (Exception exception) { Trace?.Invoke("could not set " + keep + " again: " + exception.Message); }
        }

        /// <summary>
        /// The same GlobalEngine query as GlobalEngineAsync, on a given connection, used once our
        /// own connection is disposed.
        /// </summary>
        static async Task<string?> EngineOn(DBusConnection bus)
        {
            try
            {
                return await bus
                    .CallMethodAsync(
                        BuildOn(bus, Properties, "Get", "ss", (ref MessageWriter writer) =>
                        {
                            writer.WriteString(BusInterface);
                            writer.WriteString("GlobalEngine");
                        }),
                        (message, _) => ReadEngineName(message), null)
                    .ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            }
            catch (DBusExceptionBase) { return null; }
        }

        // IBusComponent: name, description, version, license, author, homepage, exec,
        // textdomain, observed paths, engines.
        internal static void WriteComponent(ref MessageWriter w)
        {
            // Writes IBus's serialized-object layout: type name, an empty attachment dictionary,
            // the component's eight strings, an empty observed-paths array, then an array holding
            // one variant with the engine description, which follows the same pattern with rank 0
            // as its one number.
            w.WriteSignature("(sa{sv}ssssssssavav)");
            w.WriteStructureStart();
            w.WriteString("IBusComponent");
            w.WriteDictionaryEnd(w.WriteDictionaryStart());
            foreach (var s in new[] { ComponentName, "ObreZa", AppInfo.Version, "GPL-3.0-or-later", "Sam Carter", "https://dictation.example/voice", "", "" })
                w.WriteString(s);
            w.WriteArrayEnd(w.WriteArrayStart(DBusType.Variant));        // observed paths
            var engines = w.WriteArrayStart(DBusType.Variant);
            w.WriteSignature("(sa{sv}ssssssssussssssss)");
            w.WriteStructureStart();
            w.WriteString("IBusEngineDesc");
            w.WriteDictionaryEnd(w.WriteDictionaryStart());
            foreach (var s in new[] { EngineName, "Voice", "Types what ObreZa heard", "other", "GPL-3.0-or-later", "Sam Carter", "", "default" })
                w.WriteString(s);
            w.WriteUInt32(0);                                            // rank
            foreach (var s in new[] { "", "", "", "", "", AppInfo.Version, "", "" })
                w.WriteString(s);
            w.WriteArrayEnd(engines);
        }

        /// <summary>
        /// Serializes the text as an IBusText: type name, empty attachments, the string, then a
        /// variant holding an IBusAttrList with no attributes.
        /// </summary>
        internal static void WriteText(ref MessageWriter w, string text)
        {
            w.WriteSignature("(sa{sv}sv)");
            w.WriteStructureStart();
            w.WriteString("IBusText");
            w.WriteDictionaryEnd(w.WriteDictionaryStart());
            w.WriteString(text);
            w.WriteSignature("(sa{sv}av)");                              // attributes
            w.WriteStructureStart();
            w.WriteString("IBusAttrList");
            w.WriteDictionaryEnd(w.WriteDictionaryStart());
            w.WriteArrayEnd(w.WriteArrayStart(DBusType.Variant));
        }

        /// <summary>
        /// The writer is a struct passed by ref, so a body's writes advance the same writer BuildOn
        /// then turns into a message.
        /// </summary>
        delegate void Body(ref MessageWriter writer);

        MessageBuffer Build(string @interface, string member, string signature, Body? body)
        {
            return BuildOn(_bus, @interface, member, signature, body);
        }
        /// <summary>
        /// Every call goes to the IBus daemon object at BusPath; the writer is disposed after the
        /// message is built, even when the body throws.
        /// </summary>
        static MessageBuffer BuildOn(DBusConnection bus, string @interface, string member, string signature, Body? body)
        {
            MessageWriter writer = bus.GetMessageWriter();
            try
            {
                writer.WriteMethodCallHeader(BusName, BusPath, @interface, member, signature);
                body?.Invoke(ref writer);
                return writer.CreateMessage();
            }
            finally { writer.Dispose(); }
        }

        /// <summary>
        /// Waits for the reply and discards it; an error reply surfaces as an exception, and
        /// ForceYielding makes the code after the await run asynchronously, not inline where the
        /// reply completed.
        /// </summary>
        async Task CallAsync(string @interface, string member, string signature, Body? body)
        {
            await _bus.CallMethodAsync(Build(@interface, member, signature, body))
                .ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        // Every method call has to be answered, or the caller keeps waiting for the reply.
        static void ReplyEmpty(MethodContext context)
        {
            if (context.NoReplyExpected) return;
            using var writer = context.CreateReplyWriter(null);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// Answers IBus at the factory path: CreateEngine for our engine name adds a fresh
        /// EngineState under the next numbered path and returns that path, while any other name
        /// gets a Failed error. Destroy on the factory is acknowledged and changes nothing.
        /// </summary>
        sealed class FactoryHandler(IBusInput input) : IPathMethodHandler
        {
            public string Path => FactoryPath;
            public bool HandlesChildPaths => false;

            public ValueTask HandleMethodAsync(MethodContext context)
            {
                var message = context.Request;
                var member = message.MemberAsString ?? "";

                if (message.InterfaceAsString == FactoryInterface && member == "CreateEngine")
                {
                    var name = message.GetBodyReader().ReadString();

                    if (name != EngineName)
                    {
                        context.ReplyError("org.freedesktop.DBus.Error.Failed", "No engine " + name);
                        return ValueTask.CompletedTask;
                    }

                    // Example: the third CreateEngine of a run returns EngineRoot/3.
                    var path = $"{EngineRoot}/{Interlocked.Increment(ref input._nextEngine)}";
                    input._engines[path] = new EngineState(path);
                    input.Trace?.Invoke("engine " + path + " created");

                    using var writer = context.CreateReplyWriter("o");
                    writer.WriteObjectPath(path);
                    context.Reply(writer.CreateMessage());
                    return ValueTask.CompletedTask;
                }
                else if (message.InterfaceAsString == ServiceInterface && member == "Destroy")
                {
                    ReplyEmpty(context);
                    return ValueTask.CompletedTask;
                }

                context.ReplyUnknownMethodError();
                return ValueTask.CompletedTask;
            }
        }

        /// <summary>
        /// Receives every call on child paths of EngineRoot, looks the path up in _engines, and
        /// dispatches by interface: properties first, then Destroy, then the Engine methods;
        /// unknown paths and interfaces get error replies.
        /// </summary>
        sealed class EngineHandler(IBusInput input) : IPathMethodHandler
        {
            public string Path => EngineRoot;
            public bool HandlesChildPaths => true;

            public ValueTask HandleMethodAsync(MethodContext context)
            {
                var message = context.Request;
                var path = message.PathAsString ?? "";

                if (!input._engines.TryGetValue(path, out var engine))
                {
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownObject", path);
                    return ValueTask.CompletedTask;
                }

                var member = message.MemberAsString ?? "";
                var iface = message.InterfaceAsString ?? "";

                if (iface == Properties)
                {
                    HandleProperties(context, engine, member);
                    return ValueTask.CompletedTask;
                }

                if (iface == ServiceInterface && member == "Destroy")
                {
                    // Focus is cleared before removal, so a Commit that already holds this
                    // EngineState finds it unfocused and sends nothing.
                    engine.Focused = false;
                    _ = input._engines.TryRemove(path, out _);
                    input.Trace?.Invoke("engine " + path + " destroyed");
                    ReplyEmpty(context);
                    return ValueTask.CompletedTask;
                }

                if (iface != EngineInterface)
                {
                    context.ReplyUnknownMethodError();
                    return ValueTask.CompletedTask;
                }

                // Engine methods not listed here fall through to the empty reply below and change
                // no state.
                switch (member)
                {
                    case "ProcessKeyEvent":
                    {
                        var reader = message.GetBodyReader();
                        uint keyval = reader.ReadUInt32();
                        uint keycode = reader.ReadUInt32();
                        uint state = reader.ReadUInt32();

                        // A key we handle returns true: IBus then consumes the event and the
                        // client never sees it.
                        bool handled = false;
                        // A throwing filter counts as unhandled, so the key still reaches the
                        // client.
                        try { handled = input.KeyFilter?.Invoke(keyval, keycode, state) ?? false; }
                        catch (Exception exception) { input.Trace?.Invoke("key filter: " + exception.Message); }

                        using var keyReply = context.CreateReplyWriter("b");
                        keyReply.WriteBool(handled);
                        context.Reply(keyReply.CreateMessage());
                        return ValueTask.CompletedTask;
                    }

                    case "FocusIn":
                    case "FocusInId":
                        // Only FocusInId's body is read, an object path and then the client name;
                        // a plain FocusIn leaves Client as it was.
                        if (member == "FocusInId")
                        {
                            var reader = message.GetBodyReader();
                            reader.ReadString();                          // path, which equals this one
                            engine.Client = reader.ReadString();
                        }

                        // A new generation only on a transition from unfocused to focused.
                        if (!engine.Focused)
                            engine.Generation = Interlocked.Increment(ref input._generation);

                        // The volatile write comes after the generation is set, so a thread that
                        // reads Focused as true also sees the new generation. Example: FocusIn
                        // twice keeps one generation; FocusIn, FocusOut, FocusIn takes two, and a
                        // field read in between no longer commits.
                        engine.Focused = true;
                        input.Trace?.Invoke($"focus in {path} ({engine.Client})");
                        break;

                    case "FocusOut":
                    case "FocusOutId":
                        engine.Focused = false;
                        input.Trace?.Invoke("focus out " + path);
                        break;

                    // Disable only drops focus; the instance stays registered.
                    case "Disable":
                        engine.Focused = false;
                        break;

                    case "SetCursorLocation":
                    {
                        var reader = message.GetBodyReader();
                        engine.Caret = (reader.ReadInt32(), reader.ReadInt32(),
                            reader.ReadInt32(), reader.ReadInt32());
                        input.Trace?.Invoke($"caret {engine.Caret}");

                        // The caret is stored even while unfocused, but CaretMoved fires only for
                        // a focused instance; it carries no arguments, so listeners read the
                        // rectangle from Field.
                        if (engine.Focused)
                            input.CaretMoved?.Invoke();
                        break;
                    }
                }

                // Every method of the Engine interface has to be answered, or the
                // calling client never gets the reply.
                ReplyEmpty(context);
                return ValueTask.CompletedTask;
            }

            /// <summary>
            /// Get answers FocusId true, ActiveSurroundingText false and ContentType from the
            /// stored values; Set stores only ContentType and acknowledges any other name; GetAll
            /// lists just the two booleans.
            /// </summary>
            void HandleProperties(MethodContext context, EngineState engine, string member)
            {
                var reader = context.Request.GetBodyReader();

                if (member == "Get")
                {
                    reader.ReadString();
                    var name = reader.ReadString();

                    using var writer = context.CreateReplyWriter("v");
                    switch (name)
                    {
                        case "FocusId": writer.WriteVariantBool(true); break;
                        case "ActiveSurroundingText": writer.WriteVariantBool(false); break;
                        case "ContentType":
                            writer.WriteSignature("(uu)");
                            writer.WriteStructureStart();
                            writer.WriteUInt32(engine.Purpose); writer.WriteUInt32(engine.Hints);
                            break;
                        // An unknown name gets an error reply in place of the half-built one,
                        // which its using still disposes.
                        default: context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", name); return;
                    }
                    context.Reply(writer.CreateMessage());
                }
                else if (member == "Set")
                {
                    reader.ReadString();                                  // interface
                    var name = reader.ReadString();

                    if (name == "ContentType")
                    {
                        var value = reader.ReadVariantValue();            // (uu)
                        engine.Purpose = value.GetItem(0).GetUInt32();
                        engine.Hints = value.GetItem(1).GetUInt32();
                        input.Trace?.Invoke($"content type {engine.Purpose} {engine.Hints}");
                    }
                    ReplyEmpty(context);
                }
                else if (member == "GetAll")
                {
                    using var writer = context.CreateReplyWriter("a{sv}");
                    var dictionary = writer.WriteDictionaryStart();
                    writer.WriteDictionaryEntryStart();
                    writer.WriteString("FocusId"); writer.WriteVariantBool(true);
                    writer.WriteDictionaryEntryStart();
                    writer.WriteString("ActiveSurroundingText"); writer.WriteVariantBool(false);
                    writer.WriteDictionaryEnd(dictionary);
                    context.Reply(writer.CreateMessage());
                }
                else
                {
                    context.ReplyUnknownMethodError();
                }
            }
        }
    }
}

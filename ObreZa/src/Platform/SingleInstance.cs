/*
 * Keeps one instance of the app on the session bus. The first process to claim the well-known name
 * registers this handler at a fixed object path; later processes detect the owner with
 * IsRunningAsync and forward a string with SendAsync. Each received Command string is posted to
 * the UI thread and passed to the callback given when the name was claimed.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>
/// D-Bus single-instance guard. The owner of the well-known name serves one
/// method, Command(string), whose argument is handed to the UI thread.
/// </summary>
public sealed class SingleInstance : IPathMethodHandler
{
    private const string ObjectPath = "/com/belsarel/ObreZa";
    private const string Interface = "com.belsarel.ObreZa";
    private Action<string>? _command;

    public string Path => ObjectPath;
    public bool HandlesChildPaths => false;

    /// <summary>Serve the name. Null when another instance already has it.</summary>
    public static async Task<SingleInstance?> TryClaimAsync(Action<string> onCommand)
    {
        var connection = Bus.Session;
        // The handler is registered before the name is requested, so a call arriving right after
        // the name is granted already finds it.
        var instance = new SingleInstance { _command = onCommand };
        connection.AddMethodHandler(instance);
        if (await connection.TryRequestNameAsync(Interface, RequestNameOptions.None))
            return instance;
        // When another process owns the name, the handler is removed so this process no longer
        // answers on the path.
        connection.RemoveMethodHandler(ObjectPath);
        return null;
    }

    public static Task<bool> IsRunningAsync() => Bus.HasOwnerAsync(Interface);

    /// <summary>
    /// Calls the name's current owner, which is normally another process that won TryClaimAsync.
    /// </summary>
    public static Task SendAsync(string command) =>
        Bus.CallAsync(Interface, ObjectPath, Interface, "Command", "s",
            new BodyWriter((ref MessageWriter w) => w.WriteString(command)));

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        if (request.InterfaceAsString == Interface && request.MemberAsString == "Command" &&
            request.SignatureAsString == "s")
        {
            string command = request.GetBodyReader().ReadString();
            // With no Avalonia application, the command is dropped but still gets a reply.
            if (Application.Current is not null)
                Dispatcher.UIThread.Post(() => _command?.Invoke(command));
            // The empty reply is sent right away, before the UI callback runs, so the sender's
            // SendAsync does not wait for the UI.
            var writer = context.CreateReplyWriter(null);
            try { context.Reply(writer.CreateMessage()); }
            finally { writer.Dispose(); }
        }
        else
        {
            // Any other interface, member or signature gets an unknown-method error.
            context.ReplyUnknownMethodError();
        }
        return ValueTask.CompletedTask;
    }
}

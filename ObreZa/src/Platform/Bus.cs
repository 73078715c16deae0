/*
 * Holds one shared session-bus connection and wraps method calls on it. ConnectAsync must finish
 * before any call, because Session throws until then. Each call goes through Build, which writes
 * the header and optional body into a pooled writer, turns them into a message and disposes the
 * writer. Helpers built on this read properties, check whether a name has an owner, and turn
 * nested variant values into numbers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>
/// The session bus and thin sugar over it. Tmds.DBus 1.0 made message building a low-level
/// activity; the call sites stay tidy by disposing the <see cref="MessageWriter"/> (which
/// owns a pooled buffer) at the boundary.
/// </summary>
public static class Bus
{
    /// <summary>
    /// Stays null until a connection has fully connected, so a failed ConnectAsync leaves it null
    /// and a later call can try again.
    /// </summary>
    private static DBusConnection? s_session;

    public static DBusConnection Session => s_session ?? throw new InvalidOperationException("Bus.ConnectAsync was not called");

    public static async Task ConnectAsync()
    {
        if (s_session is not null) return;
        // A missing session address fails here, before any socket work is attempted.
        var address = DBusAddress.Session ?? throw new InvalidOperationException("No D-Bus session bus (DBUS_SESSION_BUS_ADDRESS)");
        var connection = new DBusConnection(address);
        await connection.ConnectAsync();
        // Assigned only after the await, so Session never hands out a connection that is still
        // connecting.
        s_session = connection;
    }

    /// <summary>
    /// The read delegate turns the reply message into T, as GetPropertyAsync does with
    /// ReadVariantValue.
    /// </summary>
    public static Task<T> CallAsync<T>(string destination, string path, string @interface, string member,
        string? signature, BodyWriter? body, MessageValueReader<T> read)
    {
        var connection = Session;
        return connection.CallMethodAsync(Build(connection, destination, path, @interface, member, signature, body), read);
    }

    public static Task CallAsync(string destination, string path, string @interface, string member,
        string? signature = null, BodyWriter? body = null)
    {
        var connection = Session;
        return connection.CallMethodAsync(Build(connection, destination, path, @interface, member, signature, body));
    }

    private static MessageBuffer Build(DBusConnection connection, string destination, string path, string @interface, string member, string? signature, BodyWriter? body)
    {
        // Disposed in the finally block, so the pooled buffer goes back even when body throws; the
        // exception still propagates to the caller.
        var writer = connection.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination, path, @interface, member, signature);
            // A null body sends only the header. The signature passed above describes what body
            // writes, for example "ss" for the two strings in GetPropertyAsync.
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// <c>org.freedesktop.DBus.Properties.Get(interface, property)</c>.
    /// </summary>
    public static Task<VariantValue> GetPropertyAsync(string destination, string path, string @interface, string property) =>
        CallAsync(destination, path, "org.freedesktop.DBus.Properties", "Get", "ss",
            (ref MessageWriter w) => { w.WriteString(@interface); w.WriteString(property); },
            (m, _) => m.GetBodyReader().ReadVariantValue());

    /// <summary>
    /// <c>org.freedesktop.DBus.NameHasOwner</c>; any failure counts as no owner.
    /// </summary>
    public static async Task<bool> HasOwnerAsync(string name)
    {
        try
        {
            // Session is read inside CallAsync, so an unconnected bus also throws here and ends up
            // as false.
            return await CallAsync("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus",
                "NameHasOwner", "s", (ref MessageWriter w) => w.WriteString(name), (m, _) => m.GetBodyReader().ReadBool());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing key gives null instead of the KeyNotFoundException the indexer would throw.
    /// </summary>
    public static VariantValue? Get(this Dictionary<string, VariantValue> values, string key) =>
        values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Dig through nested <c>v</c> boxes — dict entries, properties and signals frequently
    /// box their payload twice.
    /// </summary>
    public static VariantValue Unwrap(this VariantValue value)
    {
        // Loops rather than unwrapping once, so an Int32 boxed in two variants comes out as the
        // Int32.
        while (value.Type == VariantValueType.Variant)
            value = value.GetVariantValue();
        return value;
    }

    public static long AsInt64(this VariantValue value)
    {
        value = value.Unwrap();
        // Integer types widen to long, and a Double is truncated toward zero, so 2.9 becomes 2.
        // Any other type, such as a string, throws InvalidCastException.
        return value.Type switch
        {
            VariantValueType.Byte   => value.GetByte(),
            VariantValueType.Int16  => value.GetInt16(),
            VariantValueType.UInt16 => value.GetUInt16(),
            VariantValueType.Int32  => value.GetInt32(),
            VariantValueType.UInt32 => value.GetUInt32(),
            VariantValueType.Int64  => value.GetInt64(),
            VariantValueType.UInt64 => (long)value.GetUInt64(),
            VariantValueType.Double => (long)value.GetDouble(),
            var other               => throw new InvalidCastException($"{other} is not a number"),
        };
    }

    public static double AsDouble(this VariantValue value)
    {
        value = value.Unwrap();
        // Doubles keep their fraction, and every other numeric type goes through AsInt64, so an
        // Int32 of 3 becomes 3.0.
        return value.Type == VariantValueType.Double ? value.GetDouble() : value.AsInt64();
    }
}

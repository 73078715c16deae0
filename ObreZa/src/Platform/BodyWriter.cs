using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>Writes a message body; the writer is passed by ref, which Action cannot express.</summary>
public delegate void BodyWriter(ref MessageWriter writer);

using Tmds.DBus.Protocol;

namespace TorveTra.Platform;

/// <summary>Writes the body of a D-Bus call after its header.</summary>
public delegate void BodyWriter(ref MessageWriter writer);

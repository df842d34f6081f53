namespace TorveTra.Media;

/// <summary>An export stopped by <see cref="Exporter.Cancel"/>; it leaves no file at its target.</summary>
public sealed class ExportCanceledException() : OperationCanceledException("The export was canceled");

/*
 * Two capture-source kinds, Display as zero and Window as one, so Display is the default.
 */
namespace TorveTra.Projects;

public enum SourceKind { Display, Window }

/*
 * Three output presets, with Landscape1080 at zero as the default value.
 */
namespace TorveTra.Model;

public enum OutputPreset { Landscape1080, Landscape4K, Vertical1080 }

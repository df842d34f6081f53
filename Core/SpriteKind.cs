namespace TorveTra.Core;

/// <summary>What a sprite in a capture animation draws.</summary>
public enum SpriteKind { Picture, Photo, Back, Tile, Flash, Shade, Iris, Ring, Hologram, Beam }

/*
 * Two codec choices, with H264 at zero and Hevc at one.
 */
namespace TorveTra.Core;

public enum VideoCodec { H264, Hevc }

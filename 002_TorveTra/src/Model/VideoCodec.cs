namespace TorveTra.Model;

public enum VideoCodec { H264, Hevc }

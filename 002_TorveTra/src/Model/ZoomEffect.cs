namespace TorveTra.Model;

public enum ZoomEffect { None, Tilt, Spring, Swing, Drift, Spotlight }

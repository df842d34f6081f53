namespace TorveTra.Model;

public enum TextVertical { Top, Middle, Bottom }

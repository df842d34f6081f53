/*
 * Nine click-sound choices, numbered from zero, so an unset value reads as Classic.
 */
namespace TorveTra.Audio;

public enum ClickSound { Classic, Office, Gaming, Ergonomic, Magic, Trackpad, Quiet, Studio, Light }

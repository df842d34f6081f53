/*
 * Two audio sources, System as zero and Microphone as one, so System is the default.
 */
namespace TorveTra.Projects;

public enum AudioSource { System, Microphone }

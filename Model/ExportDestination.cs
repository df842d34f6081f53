/*
 * Six export destinations, numbered from zero, so an unset value reads as Youtube.
 */
namespace TorveTra.Model;

public enum ExportDestination { Youtube, Youtube4K, Shorts, LinkedIn, X, Custom }

/*
 * Two card roles, Intro as zero and Outro as one, so Intro is the default.
 */
namespace TorveTra.Model;

public enum CardRole { Intro, Outro }

/*
 * Process-wide switch whose volatile field makes writes visible to reads on other threads.
 */
namespace LandeRia.Storage;
public static class RescueMode { private static volatile bool on; public static bool IsOn { get=>on; set=>on=value; } }

/*
 * One disk reading: target, place, free bytes or null, and level.
 */
namespace LandeRia.Wpf;

public sealed record DiskReading(DiskTarget Target, string Place, long? FreeBytes, DiskLevel Level);

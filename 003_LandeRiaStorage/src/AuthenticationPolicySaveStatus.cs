/*
 * An enumeration of five outcomes that saving an authentication policy can report.
 */
namespace LandeRia.Storage;

public enum AuthenticationPolicySaveStatus
{
    Committed,
    Replayed,
    Denied,
    ValidationFailed,
    Conflict,
}

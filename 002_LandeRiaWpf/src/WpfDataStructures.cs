/*
 * Declares immutable positional records with value equality and no logic, which carry admin app
 * entries and cleanup or share file data.
 */
using System;
using System.Collections.Generic;

namespace LandeRia.Wpf
{
    /// <summary>
    /// OpenMaster is optional and defaults to null, so a caller must check it before invoking,
    /// while Open is always supplied.
    /// </summary>
    public sealed record AdminAppEntry(
        string AppId,
        string AppCode,
        string Label,
        string Code,
        Action Open,
        Action? OpenMaster = null);

    public sealed record CleanupPlaces(
        string InstallRoot,
        string LocalIxvofen,
        string Temp,
        IReadOnlyList<string> Protected);

    /// <summary>
    /// Bytes is a long, so sizes past the int limit of about 2 GB still fit.
    /// </summary>
    public sealed record CleanupItem(
        string Path,
        long Bytes,
        string Kind,
        bool IsDirectory);

    /// <summary>
    /// IsOldBackup is a flag set by whoever builds the item; the record itself does not work it
    /// out.
    /// </summary>
    public sealed record ShareItem(
        string Path,
        long Bytes,
        bool IsOldBackup);
}

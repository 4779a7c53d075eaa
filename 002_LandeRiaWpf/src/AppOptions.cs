/*
 * Immutable options record; equality compares each field, and compares Targets by list reference.
 */
using System.Collections.Generic;

namespace LandeRia.Wpf;

public sealed record AppOptions(
    bool UseNotebookLm,
    int? NoteCount,
    int NoteLimit,
    IReadOnlyList<SaveTarget> Targets,
    // 既定 ON。
    bool UseAiWorkspace = true);

/*
 * Immutable record of a prompt with its AI provider, update time, updater and optional
 * prohibitions.
 */
namespace LandeRia.Wpf;

public sealed record ResidentAiPrompt(
    string Prompt,
    string AiProvider,
    string UpdatedAtUtc,
    string UpdatedBy,
    string[]? Prohibitions = null);

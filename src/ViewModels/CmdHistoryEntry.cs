/*
 * Immutable record holding one line of the command history list.
 */
namespace HeartlandRazor.ViewModels;

public record CmdHistoryEntry(string Icon, string Text, string? Detail, bool IsUser);

/*
 * Carries the previous and the new logging options when they change.
 */
namespace Pages.Logging;

public sealed record LogOptionsChangedEventArgs(LogOptionsRecord OldOptions, LogOptionsRecord NewOptions);

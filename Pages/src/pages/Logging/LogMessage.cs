/*
 * Formats a log entry and its nested children as timestamped lines, indenting each deeper level by
 * two more spaces.
 */
using System.Text;

namespace Pages.Logging;

public record LogMessage(string Message, DateTime Timestamp, LogLevel Severity, LogMessage[]? Children = null)
{
	public string GetLogFileString(int indent = 0)
	{
		// An indent of 2 yields two spaces, placed after the timestamp and severity prefix.
		var tabs = string.Empty.PadRight(indent);
		if (Children == null || Children.Length == 0)
		{
			return $"[{Timestamp:u}, {Severity,11}]:: {tabs}{Message.Trim()}{Environment.NewLine}";
		}
		else
		{
			StringBuilder sb = new();
			sb.AppendLine($"[{Timestamp:u}, {Severity,11}]:: {tabs}{Message.Trim()}");
			indent += 2;
			foreach (var child in Children)
			{
				sb.AppendLine(child.GetLogFileString(indent));
			}
			return sb.ToString();
		}
	}
}

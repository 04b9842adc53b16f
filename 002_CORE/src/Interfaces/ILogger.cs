/*
 * Minimal logging contract: errors as exceptions or text, plus events and plain messages.
 */
using System;

namespace CORE.Interfaces
{
	public interface ILogger
	{
		void LogError(Exception exp);
		void LogError(string message);
		void LogEvent(string message);
		void LogMessage(string message);
	}
}

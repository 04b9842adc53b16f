/*
 * Extends the logging contract with a readable and writable LogSettings object.
 */
using CORE.Settings;

namespace CORE.Interfaces
{
	public interface ILogManager : ILogger
	{
		LogSettings LoggingSettings
		{
			get; set;
		}
	}
}

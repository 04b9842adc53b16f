/*
 * Exception type with only the three standard constructors and no data of its own.
 */
using System;

namespace CORE.Exceptions
{
	public class CoreOfflineException: Exception
	{

		public CoreOfflineException()
		{
		}
		public CoreOfflineException(string message) : base(
		   message)
		{
		}

		public CoreOfflineException(string message, Exception inner) : base(
		   message, inner)
		{
		}

		

	}
}

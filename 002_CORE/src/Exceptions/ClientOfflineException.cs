/*
 * Exception for an offline client; none of the constructors sets ClientKey, so callers assign it
 * after construction.
 */
using System;

namespace CORE.Exceptions
{
	public class ClientOfflineException: Exception
	{
		public string ClientKey { get; set; }

		public ClientOfflineException()
		{
		}
		public ClientOfflineException(string message) : base(
		   message)
		{
		}

		public ClientOfflineException(string message, Exception inner) : base(
		   message, inner)
		{
		}

		

	}
}

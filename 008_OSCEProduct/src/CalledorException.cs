/*
 * Exception that carries only a message, passed straight to ApplicationException.
 */
using System;

public class CalledorException : ApplicationException
{
	public CalledorException(string message) : base(message)
	{
	}
}

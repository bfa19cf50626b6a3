/// <summary>
/// Message-only exception; a catch for CalledorException also catches it.
/// </summary>
public class UtilityException : CalledorException
{
	public UtilityException(string message) : base(message)
	{
    }
}

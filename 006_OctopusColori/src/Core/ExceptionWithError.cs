/*
 * An exception that carries an Error code. Its message is the code's text, followed by an en dash
 * and the extra message when one is given.
 */
namespace Octopus.Colori.Core;

public class ExceptionWithError : Exception
{
	public Error Error { get; }
	
	public ExceptionWithError(Error error) : base($"{error}")
	{
		Error = error;
	}
	
	public ExceptionWithError(Error error, string message) : base($"{error} – {message}")
	{
		Error = error;
	}
	
	public ExceptionWithError(Error error, string message, Exception innerException) : base($"{error} – {message}", innerException)
	{
		Error = error;
	}
}

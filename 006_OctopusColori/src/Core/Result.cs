/*
 * Pairs a value with an Error code and optional information text. The Task constructor derives the
 * error from the task's state, with the base exception's message as the information text.
 */
namespace Octopus.Colori.Core;

public struct Result<T>
{ 
	public T Value { get; private set; }
	public Error Error { get; private set; }
	public string? Information { get; private set; }
	
	public Result(T value, Error error = Error.None, string? information = null)
	{
		Value = value;
		Error = error;
		Information = information;
	}

	public Result(Task task, T value = default!, Error? error = null)
	{
		Value = value;
		// An explicit error overrides the task state. Otherwise success gives None and
		// cancellation TaskCancelled, and anything else, including a task that has not finished
		// yet, gives TaskUnknownError.
		Error = error ?? (task.IsCompletedSuccessfully ? Error.None : task.IsCanceled ? Error.TaskCancelled : Error.TaskUnknownError);
		Information = task.Exception?.GetBaseException().Message;
	}
	
	public Result(Error error, string? information = null, T value = default!)
	{
		Value = value;
		Error = error;
		Information = information;
	}
}

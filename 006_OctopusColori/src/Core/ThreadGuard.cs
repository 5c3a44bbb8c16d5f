/*
 * Records the creating thread's managed id, so that VerifyAccess can tell whether the current
 * caller runs on that same thread.
 */
namespace Octopus.Colori.Core;

public class ThreadGuard
{
	private int ThreadId { get; }

	public ThreadGuard()
	{
		ThreadId = Environment.CurrentManagedThreadId;
	}
	
	public bool VerifyAccess()
	{
		return Environment.CurrentManagedThreadId == ThreadId;
	}
}

/*
 * Writes diagnostic text to the Windows debugger output through the native OutputDebugString call,
 * or to standard output on other systems. On Windows, WriteLine appends the newline itself because
 * the native call adds none.
 */
using System.Runtime.InteropServices;

namespace Octopus.Colori.Core;

public static class Debugger
{
	public static void WriteLine(string message)
	{
		if (OperatingSystem.IsWindows())
		{
			OutputDebugString($"{message}\n");
		}
		else
		{
			Console.WriteLine(message);
		}
	}

	public static void Write(string message)
	{
		if (OperatingSystem.IsWindows())
		{
			OutputDebugString($"{message}");
		}
		else
		{
			Console.Write(message);
		}
	}
	
	[DllImport("kernel32.dll", EntryPoint = "OutputDebugString")]
	private static extern void OutputDebugString(string lpOutputString);
}

/*
 * Records one opened file path and the local time it was last opened; both the constructor and
 * Touch stamp DateTime.Now.
 */
using System;
using System.Text.Json.Serialization;

namespace Octopus.Colori.UI.Session
{
	public class RecentFile
	{
		[JsonInclude]
		public Uri DiskPath { get; init; }

		[JsonInclude]
		public DateTime LastOpened { get; private set; }

		[JsonConstructor]
		public RecentFile(Uri diskPath)
		{
			this.DiskPath = diskPath;
			this.LastOpened = DateTime.Now;
		}

		public void Touch()
		{
			this.LastOpened = DateTime.Now;
		}
	}
}

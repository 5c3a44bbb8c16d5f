/*
 * Keeps a newest-first list of opened file paths, capped at MaxEntries. Every change goes through
 * OnChanged, which sorts, trims and then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Octopus.Colori.Core;

namespace Octopus.Colori.UI.Session
{
	public class RecentFiles : IRecentFiles
	{
		public static int MaxEntries => 10;

		[JsonInclude]
		public IReadOnlyCollection<RecentFile> Entries { get; init; }

		[JsonIgnore]
		private List<RecentFile> List => (this.Entries as List<RecentFile>);

		public event EventHandler<RecentFiles>? Changed;

		public RecentFiles()
		{
			this.Entries = new List<RecentFile>();
		}

		public void Clear()
		{
			this.List.Clear();
			this.OnChanged();
		}

		public void Add(Uri diskPath)
		{
			for (int i = 0; i < this.List.Count; ++i)
			{
				// Uri == compares by value. Re-adding a known path therefore only refreshes its
				// time, which moves it to the front instead of creating a duplicate.
				if (List[i].DiskPath == diskPath)
				{
					List[i].Touch();
					this.OnChanged();
					return;
				}
			}

			this.List.Add(new RecentFile(diskPath));
			this.OnChanged();
		}

		public void Remove(Uri diskPath)
		{
			// Removing a path that isn't listed does nothing and raises no event.
			for (int i = 0; i < this.List.Count; ++i)
			{
				if (List[i].DiskPath == diskPath)
				{
					this.List.RemoveAt(i);
					this.OnChanged();
					return;
				}
			}
		}

		private void Sort()
		{
			this.List.Sort((a, b) => DateTime.Compare(b.LastOpened, a.LastOpened)); // swap a / b for ascending
			// Trimming after the newest-first sort drops the oldest entries; for example, 11
			// entries lose the one at index 10.
			if (this.List.Count > MaxEntries)
			{
				this.List.RemoveRange(MaxEntries, this.List.Count - MaxEntries);
			}
		}

		private void OnChanged()
		{
			this.Sort();
			Changed?.Invoke(this, this);
		}
	}
}

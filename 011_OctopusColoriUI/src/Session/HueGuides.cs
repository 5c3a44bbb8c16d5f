/*
 * Keeps an ordered list of float angles, serialized through Entries, and raises Changed with
 * itself after each Add or Clear. Both methods require Entries to still be the List<float> that
 * the constructor creates.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Octopus.Colori.UI.Session
{
	public class HueGuides
    {
		[JsonInclude]
		public IReadOnlyCollection<float> Entries { get; init; }

		public event EventHandler<HueGuides>? Changed;

		public HueGuides()
		{
			Entries = new List<float>();
		}

		public void Add(float angle)
		{
			((List<float>)Entries).Add(angle);
			Changed?.Invoke(this, this);
		}
		public void Clear()
		{
			((List<float>)Entries).Clear();
			Changed?.Invoke(this, this);
		}
	}
}

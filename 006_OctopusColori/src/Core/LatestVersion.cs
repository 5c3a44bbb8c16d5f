/*
 * Models the latest-version JSON document, whose property names are kebab-case such as
 * download-url. TryParse is lenient: it ignores case, skips comments and allows trailing commas.
 * It returns null for blank input or any parse failure, and logs the failure through Trace.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Colori.Core;

public sealed class LatestVersion
{
	[JsonPropertyName("version")]
	public string? Version { get; init; }

	[JsonPropertyName("download-url")]
	public string? DownloadUrl { get; init; }

	[JsonPropertyName("release-notes")]
	public string? ReleaseNotes { get; init; }

	public static LatestVersion? TryParse(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return null;

		try
		{
			var options = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true,
				AllowTrailingCommas = true,
				ReadCommentHandling = JsonCommentHandling.Skip
			};
			// A JSON document that is just the null literal also returns null.
			return JsonSerializer.Deserialize<LatestVersion>(json, options);
		}
		catch (Exception e)
		{
			Trace.WriteLine($"Failed to parse latest version JSON: {e.Message}");
			return null;
		}
	}
}

/*
 * Declares the request and response records and the enums used to exchange account, community
 * library and server information data.
 */
using System.Text.Json.Serialization;

namespace Octopus.Colori.Server.Api;

public record NewCommunityEffectRequest(string Name, string OpenCL, string? Metadata, string? Prompt);
public record AccountResponse(string EntraObjectId, string? Name, string? Email, Subscription Subscription, int Credits, DateTime NextCreditReplenishment);
public record CommunityLibraryResponse(string Url);
public record NewCommunityEffectResponse(string Url);
public record ManageAccountResponse(string Url);
public record UpgradeAccountResponse(string Url);
public record InformationResponse(string MinimumClientVersion, string ServerVersion);

/// <summary>
/// Serializes as member names such as "Pro" rather than integers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Subscription
{
    Free,
    Pro,
    Explorer,
    /// <summary>
    /// These aliases share values with Free and Pro, so they are indistinguishable at runtime.
    /// </summary>
    Basic = Free,
    Paid = Pro
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SubscriptionFrequency
{
    Daily,
    Weekly,
    Monthly
}

public enum Endpoints
{
    GenerativeLanguage,
    Account,
    CommunityLibrary,
    Paddle,
    Information,
    /// <summary>
    /// This is an alias with the same value as GenerativeLanguage, so Path() maps it to
    /// "/generative/language".
    /// </summary>
    Generate = GenerativeLanguage
}

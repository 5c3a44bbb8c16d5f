/*
 * Maps endpoints to route strings, computes the next renewal date for each subscription frequency,
 * and turns subscriptions and frequencies into display labels.
 */
namespace Octopus.Colori.Server.Api;
public static class Extensions
{
    /// <summary>
    /// Appends one segment to the endpoint's base route, so Account with "42" gives "/account/42".
    /// </summary>
    public static string Path(this Endpoints endpoint, string item)
    {
        return endpoint.Path() + "/" + item;
    }

    public static string Path(this Endpoints endpoint)
    {
		switch (endpoint)
		{
			case Endpoints.Account:
                return "/account";
			case Endpoints.GenerativeLanguage:
                return "/generative/language";
            case Endpoints.CommunityLibrary:
                return "/community/library";
            case Endpoints.Paddle:
                return "/paddle";
            case Endpoints.Information:
                return "/info";
            default:
				// Every named member, aliases included, has a case, so only integers cast to
				// Endpoints outside the defined values reach this.
				throw new NotImplementedException($"No route defined for endpoint {endpoint}");
		}
	}

    public static DateTime Next(this SubscriptionFrequency frequency, DateTime from, DateTime? anchor)
    {
        switch (frequency)
        {
            case SubscriptionFrequency.Daily:
                return from.AddDays(1);
            case SubscriptionFrequency.Weekly:
                return from.AddDays(7);
            case SubscriptionFrequency.Monthly:
                var nextMonth = from.AddMonths(1);
                // AddMonths clamps to the month's end, so the anchor restores the intended day.
                // With anchor day 31, a date on the 28th of a 28-day February becomes the 28th of
                // March, then adds 3 days to reach the 31st.
                if (anchor is not null)
                {
                    var targetDay = Math.Min(anchor.Value.Day, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month));
                    return nextMonth.AddDays(targetDay - nextMonth.Day);
                }
                return nextMonth;
            default:
                throw new ArgumentOutOfRangeException(nameof(frequency), $"Unsupported subscription frequency: {frequency}");
        }
    }

    public static string? Label(this Subscription subscription)
    {
        return subscription switch
        {
            Subscription.Free => "FREE",
            Subscription.Pro => "PRO",
            _ => null
        };
    }

    public static string PerLabel(this SubscriptionFrequency frequency)
    {
        return frequency switch
        {
            SubscriptionFrequency.Daily => "per day",
            SubscriptionFrequency.Weekly => "per week",
            SubscriptionFrequency.Monthly => "per month",
            _ => throw new ArgumentOutOfRangeException(nameof(frequency), $"Unsupported subscription frequency: {frequency}")
        };
    }
}

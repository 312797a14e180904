/*
 * Static sign-in settings: application client id, localhost reply address and the Microsoft Graph
 * scopes requested.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID_HERE";
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = new[] { "User.Read", "Calendars.Read" };
    }
}

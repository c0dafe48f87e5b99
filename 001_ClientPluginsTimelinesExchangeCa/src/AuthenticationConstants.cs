/*
 * Fixed client ID, Graph scopes and localhost redirect URI that both token flows in
 * Office365Authentication build their MSAL client from.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";

        public static string[] GraphScopes = new[] { "Calendars.Read", "Directory.Read.All", "offline_access" };

        public const string ReplyUri = "http://localhost";
    }
}

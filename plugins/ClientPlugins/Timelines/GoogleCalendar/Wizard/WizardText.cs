/*
 * Holds a single string constant, Name, for the Google Calendar wizard.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public static class WizardText
    {
        public const string Name = "ManicTime.Plugin.GoogleCalendar.Wizard.Name";
    }
}

using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string PluginName = "ManicTime.Plugin.GoogleCalendar.Name";

        [TimelineType(SourceTypeName)]
        public TimelineType GetGoogleCalendarTimelineType(ITranslator translator)
        {
            return new TimelineType(TimelineTypeName + ".google-calendar-timeline", "GoogleCalendarTimelineType.png",
                () => translator.GetTranslation(PluginName),
                () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"),
                () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Internal"),
                t => t.TimelineType.GetDefaultDisplayName());
        }

        [Timeline(TimelineTypeName)]
        public GoogleCalendarTimeline GetGoogleCalendarTimeline(TimelineType timelineType)
        {
            return new GoogleCalendarTimeline(timelineType, "Google Calendar", "GoogleCalendar", timeline => timeline.TimelineType.GetDefaultDisplayName());
        }
    }
}

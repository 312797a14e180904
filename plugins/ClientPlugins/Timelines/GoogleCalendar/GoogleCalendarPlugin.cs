/*
 * Registers the Google Calendar source type with ManicTime and ties its activity fetcher,
 * add-timeline wizard and day view loader to that source type name. It also exposes, through
 * attributed factory methods, the timeline type and the timeline instance built on it. The
 * translated names and descriptions are passed as lambdas, so the translator is queried each time
 * a text is needed.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The source type and the timeline type use the same string value, which the attributes
        /// below rely on to link them.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// A translation key, not display text; it is resolved through the translator.
        /// </summary>
        private const string PluginName = "ManicTime.Plugin.GoogleCalendar.Name";
        public const string ClientId = "YOUR_CLIENT_ID_HERE";
        public const string ClientSecret = "YOUR_CLIENT_SECRET_HERE";
        public const string ApplicationName = "Google Calendar timeline plug-in";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ISourceTypeRegistry sourceTypeRegistry,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Sort order 0 is passed with the lazily translated name; the help topic and
            // description are chained onto the same registration.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginName), 0)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description")));

            // The fetcher, wizard factory and day view loader are all registered under the same
            // source type name as the source type.
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }

        [TimelineType(SourceTypeName)]
        public TimelineType GetGoogleCalendarTimelineType(ITranslator translator)
        {
            // The timeline type key is the timeline type name plus a fixed suffix; the icon is
            // named by file.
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

/*
 * A timeline whose two settings live in the base class's Properties bag under string keys. Each
 * getter reads through GetPropertyValueOrDefault and each setter overwrites Properties, so a
 * getter's key and its setter's key must stay identical or a stored value will not be read back.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public string TimelineKey
        {
            get { return GetPropertyValueOrDefault<string>("TimelineKey"); }
            set { Properties["TimelineKey"] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>("CalendarsToShow"); }
            set { Properties["CalendarsToShow"] = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {}
    }
}

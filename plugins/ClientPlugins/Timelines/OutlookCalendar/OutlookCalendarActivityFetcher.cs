/*
 * Lazily yields a calendar timeline's Outlook events one day at a time, newest day first. For each
 * day it passes that day's shifted time window to OutlookCalendarImporter, along with factories
 * that create groups and activities bound to the timeline. The day-start shift is read once, when
 * enumeration begins, and reused for every day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

            // Walks backward from endDate to startDate inclusive, so startDate 10 and endDate 12
            // give days 12, 11, 10; if startDate exceeds endDate nothing is yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                // A timeline of another type throws InvalidCastException here, on the first
                // MoveNext rather than at the call.
                var calendarTimeline = (OutlookCalendarTimeline) timeline;
                var items = OutlookCalendarImporter.GetEvents(
                    calendarTimeline.OutlookCalendars,
                    calendarTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(day, (TimeSpan) dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, (TimeSpan) dayStartShift),
                    (TimeSpan) dayStartShift);

                // Within a day, the events that end latest come first, which matches the backward
                // order of the days.
                foreach (var item in items.OrderByDescending(a => a.EndTime))
                {
                    yield return item;
                }
            }
        }
    }
}

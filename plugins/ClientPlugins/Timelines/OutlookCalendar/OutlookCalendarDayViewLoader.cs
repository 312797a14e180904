/*
 * Loads Outlook calendar events for day view timelines on a background work item and reports them
 * through a callback. Each timeline is imported over the same local time range and reported on its
 * own, so the callback runs once per timeline, on the worker thread, with a single-entry
 * dictionary. A failure is logged and reported for that timeline alone, and the loop goes on to
 * the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : Finkit.ManicTime.Client.Views.DayView.IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once; all results and errors reach the caller only through
            // onLoadComplete.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline that is not a calendar timeline fails this cast and takes
                            // the per-timeline error path below.
                            var calendarTimeline = (OutlookCalendarTimeline)timeline;
                            // A successful load carries no folders and a null exception, and the
                            // day-start shift snapshot is read again for each timeline.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(g => g, g =>
                                    new DayViewLoadResult(
                                        OutlookCalendarImporter.GetEvents(
                                            calendarTimeline.OutlookCalendars,
                                            calendarTimeline.UseCategories,
                                            () => _timelineEntityFactory.Create<Group>(timeline),
                                            () => _timelineEntityFactory.Create<Activity>(timeline),
                                            fromLocalTime,
                                            toLocalTime,
                                            (TimeSpan)_globalAppSettings.GetSnapshot(null, false).GetDayStartShift()), new Folder[0], null)),
                                null);
                        }
                        catch (Exception exception)
                        {
                            // An exception thrown by onLoadComplete on the success path also lands
                            // here, so the callback is then called a second time for the same
                            // timeline with a null result.
                            ApplicationLog.WriteError(exception);
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(g => g, g => (DayViewLoadResult)null),
                                exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached when something outside the per-timeline handler throws, such as the
                    // error callback itself; every key then gets a null result, including
                    // timelines already reported.
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(g => g, g => (DayViewLoadResult)null),
                        exception);
                }
            });
        }
    }
}

/*
 * Turns Google Calendar events fetched for a timeline into ManicTime activities. For each calendar
 * returned by the service, it builds one group, then maps that calendar's timed events into
 * activities attached to that group. The event times are cut to the requested range. The service
 * call is waited on synchronously through Result, so GetEvents blocks until every requested
 * calendar has been fetched.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Holds no per-call state: both fields are set once in the constructor and only read by
    /// GetEvents.
    /// </summary>
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The from and to values both filter events, after day-start shifting, and clamp each
        /// activity's start and end. The result is a flat array across all calendars.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(calendarEventGroup =>
            {
                // Reads the current day-start shift from a fresh settings snapshot. This happens
                // once per calendar group, not once per event.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

                var group = createGroup();
                group.SourceId = calendarEventGroup.Id;
                group.Color = calendarEventGroup.Color;
                group.DisplayName = calendarEventGroup.Title;
                // The group's display key reuses its title, so groups with the same title share a
                // key.
                group.DisplayKey = group.DisplayName;

                // Drops all-day events. Keeps only events whose unshifted start falls strictly
                // between the shifted start dates of from and to; a start exactly on either bound
                // is excluded.
                return calendarEventGroup.CalendarEvents
                    .Where(g => 
                        !g.IsAllDay
                        && g.StartTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift)
                        && g.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift)
                    )
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();
                        // Prefixes the event id with the group's id so identical event ids from
                        // different groups give different source ids.
                        activity.SourceId = group.GroupId + "_" + calendarEvent.Id;
                        // Appends the location in parentheses when present; for example, "Standup"
                        // with location "Room 4" becomes "Standup (Room 4)".
                        activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : " (" + calendarEvent.Location + ")");
                        activity.Group = group;
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                        activity.Description = calendarEvent.Description;
                        activity.IsActive = true;

                        if (!calendarEvent.IsAllDay)
                        {
                            var start = calendarEvent.StartTime;
                            var end = calendarEvent.EndTime;
                            // Clamps the event to the requested range: an event from 8:30 to 10:00
                            // with from at 9:00 and to at 17:00 becomes 9:00 to 10:00.
                            activity.StartTime = from > start.DateTime ? from : start.DateTime;
                            activity.EndTime = to < end.DateTime ? to : end.DateTime;
                        }
                        else
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                        }

                        return activity;
                    })
                    .ToArray();
            })
            .ToArray();
        }
    }
} 

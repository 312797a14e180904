/*
 * Turns calendar events into timeline activities for a requested range, picking the source from
 * what the timeline holds. When email and Exchange URL properties exist, items come from
 * ExchangeCalendarService using the decrypted password. Otherwise, if an access token exists,
 * items come from Office365CalendarService together with the mailbox time zone. Both paths widen
 * the fetch by one day on each side, and a GetActivities overload then keeps all-day events only
 * when they start at the shifted range start, fits timed events into the range, and builds names
 * from subject, location and categories.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Exchange365WS;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// The email/URL check comes first, so a timeline holding both those properties and an access
    /// token uses the password-based source.
    /// </summary>
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
        Func<Activity> getNewActivity, DateTime from, DateTime to, 
        Office365CalendarService office365CalendarService, 
        Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        if (timeline.Properties.TryGetValue(StorageTimelineModel.Email, out var email) &&
            timeline.Properties.TryGetValue(StorageTimelineModel.ExchangeUrl, out var property))
        {
            // The range is widened by a day each way so events that overlap from or to are
            // fetched; GetActivities then trims or drops what lies outside.
            var items = ExchangeCalendarService.GetCalendarItems((string)email,
                decryptPassword(timeline.GetPropertyValueOrDefault<string>(StorageTimelineModel.Password)),
                from.AddDays(-1), to.AddDays(1));
            return GetActivities(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            // The calendar request starts as a task before the time zone call blocks, so both
            // requests run at the same time; each .Result blocks the caller until that call
            // finishes.
            var calendarWithItemsTask = office365CalendarService
                .GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                .ToArrayAsync().AsTask();

            var timeZoneInfo = office365CalendarService.GetTimezoneSetting(timeline).Result;

            var calendarsWithItems = calendarWithItemsTask.Result;
            return GetActivities(
                getNewActivity, 
                getNewGroup, 
                calendarsWithItems, 
                from, 
                to, 
                dayStartShift, 
                timeZoneInfo, 
                timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Reached when neither the email/URL pair nor an access token is present.
        throw new Exception("Timeline properties doesn't contain any valid property");
    }

    /// <summary>
    /// hasAllCalendarSelected is true when no calendars were chosen; every calendar's items then
    /// get the fixed group from GetAllCategoryGroup instead of one group per calendar.
    /// </summary>
    private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, 
        CalendarWithItems[] calendarsWithItems, DateTime from, DateTime to, 
        TimeSpan dayStartShift, Office365TimeZone? timeZone, bool hasAllCalendarSelected)
    {
        // Turns the service's time zone id into a system TimeZoneInfo, which
        // CalendarItemService.GetTimes uses to place item times.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

        var activities = new List<Activity>();

        for (var i = 0; i < calendarsWithItems.Length; i++)
        {
            var calendarWithItems = calendarsWithItems[i];
            
            // A new group object is requested for each calendar in both branches; in the
            // all-calendars branch they all get the same name and SourceId.
            var calendarGroup = hasAllCalendarSelected ? GetAllCategoryGroup(getNewGroup()) : GetGroup(getNewGroup(), calendarWithItems.Calendar.Name, calendarWithItems.Calendar.Color);
            
            foreach (var t in calendarWithItems.Items)
            {
                // All-day items are kept only when their start equals the shifted range start,
                // which drops all-day events pulled in from the widened neighbouring days.
                bool shouldSkip = t.IsAllDay &&
                                  from.GetShiftedTime(dayStartShift) != t.Start.DateTime;

                if (shouldSkip)
                    continue;
                
                // A null result drops a timed item on the next line; all-day items keep going
                // whatever GetTimes returns.
                var eventTime = CalendarItemService.GetTimes(t, timeZoneInfo, 
                    from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                if (!t.IsAllDay && eventTime == null) continue;

                var activity = getNewActivity();
                activity.SourceId = t.Id;
                // The name is the subject, then " in <location>." if a location name exists, then
                // " [a, b]" for categories; for example "Standup in Room 2. [Work]".
                activity.DisplayName = t.Subject +
                                       (!string.IsNullOrEmpty(t.Location?.DisplayName)
                                           ? " in " + t.Location.DisplayName + "."
                                           : "") +
                                       (t.Categories != null && t.Categories.Count > 0
                                           ? " [" + string.Join(", ", t.Categories) + "]"
                                           : "");
                activity.Group = calendarGroup;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(t.Subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(t.Subject);

                // All-day items cover the whole requested range and are marked inactive.
                if (t.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = eventTime.StartTime;
                    activity.EndTime = eventTime.EndTime;
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Sets up the group for the all-calendars case, using the same name, SourceId and colour as
    /// the legacy path's single group.
    /// </summary>
    private static Group GetAllCategoryGroup(this Group group)
    {
        group.DisplayName = "Exchange Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(250, 96, 36);
        group.SourceId = "Exchange Calendar";
        
        return group;
    }
    
    private static Group GetGroup(this Group group, string calendarName, string calendarColor)
    {
        group.DisplayName = calendarName;
        group.DisplayKey = group.DisplayName;
        // The calendar's colour string is converted when present; otherwise the same fallback RGB
        // used elsewhere in this class applies.
        group.Color = calendarColor is not null
            ? ColorHelper.ToRgb(calendarColor)
            : ColorHelper.RgbValuesToColor(250, 96, 36);
        // SourceId is the calendar name, so two calendars with the same name get the same
        // SourceId.
        group.SourceId = calendarName;

        return group;
    }
    
    /// <summary>
    /// Password-based overload: one group serves all items, and times are converted with
    /// ToLocalTime rather than a service time zone.
    /// </summary>
    private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
        CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var group = getNewGroup();
        group.SourceId = "Exchange Calendar";
        group.DisplayName = "Exchange Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(250, 96, 36);
        var activities = new List<Activity>();

        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];

            // Same all-day rule as the other overload, but it compares against the item start
            // converted to local time.
            if (item.IsAllDayEvent &&
                from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
                continue;

            var activity = getNewActivity();
            activity.SourceId = item.ItemId.Id;
            activity.DisplayName = item.Subject +
                                   (!string.IsNullOrEmpty(item.Location)
                                       ? " in " + item.Location + "."
                                       : "") +
                                   (item.Categories != null &&
                                    item.Categories.Length > 0
                                       ? " [" + string.Join(", ", item.Categories) +
                                         "]"
                                       : "");
            activity.Group = group;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);

            if (item.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Timed items are clipped to [from, to]; for example, a 09:00–17:00 range and an
                // 08:00–10:00 item give 09:00–10:00.
                activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}

/*
 * Loads day-view data for a set of timelines on a background thread from Office 365 calendar
 * activities. BeginLoad queues the local Load function and returns at once. Load fetches
 * activities once, using the first timeline in the dictionary and the local range converted to
 * time ints. It gives every timeline key the same activity array. The result or the exception is
 * then handed to onLoadComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using static ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineView;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE passwordEncryption;
    private readonly GlobalAppSettings globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordEncryption, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.office365CalendarService = office365CalendarService;
        this.passwordEncryption = passwordEncryption;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Only the dictionary's keys are read; its timestamp values are ignored.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(Load);

        void Load()
        {
            // On success the callback receives results and a null exception, and on failure it
            // receives a null result and the exception.
            Dictionary<Timeline, DayViewLoadResult> dataResult = null;
            Exception exceptionResult = null;

            // With an empty dictionary, First() throws InvalidOperationException here, and that
            // exception reaches the callback.
            try
            {
                // Create default group for activities
                Func<Group> getDefaultGroup = () => timelineEntityFactory.Create<Group>(timelinesWithTimestamps.First().Key);

                // Create fetched activity
                Func<Activity> createActivityFunc = () => timelineEntityFactory.Create<Activity>(timelinesWithTimestamps.First().Key);

                // fetched activities
                var activities = office365CalendarService.GetActivitiesAsync(timelinesWithTimestamps.First().Key, credentials, passwordEncryption, globalAppSettings, fromLocalTime.ToTimeInt(), toLocalTime.ToTimeInt(), createActivityFunc, getDefaultGroup).Result.ToArray();
                // Each key maps to a result that shares one activities array and an empty folder
                // array. With two timelines, both show the activities fetched for the first one.
                dataResult = timelinesWithTimestamps.Keys.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[] { }, null ));
            }
            catch (Exception ex)
            {
                // Exceptions are caught and passed on instead of thrown, because an exception
                // thrown on the worker thread would never reach BeginLoad's caller. A failed fetch
                // arrives wrapped in AggregateException from Result.
                exceptionResult = ex;
            }

            // The callback runs on the worker thread, not on the thread that called BeginLoad.
            onLoadComplete(dataResult, exceptionResult);
        }
    }
}

/*
 * Fetches calendar activities for one timeline and time range from the Office 365 calendar service
 * and yields them ordered by end time. The constructor stores the factory, credentials, service,
 * password encryption and app settings. Enumerate builds delegates that create groups and
 * activities bound to the timeline, calls the service and blocks on its result. The call is
 * deferred: nothing is fetched until the caller starts enumerating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using static ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineView;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE passwordEncryption;
    private readonly GlobalAppSettings globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordEncryption, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.office365CalendarService = office365CalendarService;
        this.passwordEncryption = passwordEncryption;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// startDate and endDate are handed to the service unchanged.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Create default group for activities
        Func<Group> getDefaultGroup = () => timelineEntityFactory.Create<Group>(timeline);

        // Create fetched activity
        Func<Activity> createActivityFunc = () => timelineEntityFactory.Create<Activity>(timeline);
        
        // Result blocks the enumerating thread until the fetch finishes, so a failure surfaces
        // here as an AggregateException. OrderBy is stable, so activities with equal end times
        // keep the order the service returned.
        foreach (var activity in office365CalendarService.GetActivitiesAsync(timeline, credentials, passwordEncryption, globalAppSettings, startDate, endDate, createActivityFunc, getDefaultGroup).Result.OrderBy(a => a.EndTime))
        {
            yield return activity;
        }
    }
}

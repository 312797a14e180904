/*
 * Yields a timeline's calendar activities over a range of day numbers, fetching one local day at a
 * time through the importer. It works newest day first, and within each day it sorts by end time
 * descending, so callers get a reverse-chronological stream. The iterator is lazy: no settings are
 * read and no events are fetched until enumeration starts, and each further day is fetched only
 * when the consumer asks for more.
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
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;


namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		readonly ITimelineEntityFactory _timelineEntityFactory;
		readonly GoogleCalendarImporter _googleCalendarImporter;
		readonly GlobalAppSettings _globalAppSettings;


		public GoogleCalendarActivityFetcher(
			ITimelineEntityFactory timelineEntityFactory,
			GoogleCalendarImporter googleCalendarImporter,
			GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
			_globalAppSettings = globalAppSettings;
		}


		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
			DefaultNodeBehavior defaultNodeBehavior)
		{
			// The day-start shift moves each day's boundaries, so a "day" may begin later than
			// midnight. It is read once per enumeration.
			DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
			// The loop counts down from endDate. If startDate is greater than endDate, nothing is
			// yielded.
			for (int date = endDate; date >= startDate; date--)
			{
				// The timeline must be a GoogleCalendarTimeline, or the cast throws. The factory
				// lambdas let the importer create groups and activities that belong to this
				// timeline.
				Activity[] activities = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) timeline).TimelineKey,
					() => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
					((GoogleCalendarTimeline) timeline).CalendarsToShow,
					WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan) dayStartShift),
					WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan) dayStartShift)).
				OrderByDescending(a => a.EndTime).ToArray();
				foreach (Activity activity in activities)
				{
					yield return activity;
				}
			}
		}
	}
}

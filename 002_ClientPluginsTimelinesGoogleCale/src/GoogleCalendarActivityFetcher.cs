using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;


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
			DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
			for (int date = endDate; date >= startDate; date--)
			{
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

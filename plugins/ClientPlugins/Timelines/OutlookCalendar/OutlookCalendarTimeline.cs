/*
 * Keeps the timeline's settings in the base Properties dictionary, and defines the record stored
 * for each selected calendar.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
	public List<OutlookCalendar> OutlookCalendars { 
		// When the value is missing, a new empty list is stored, so items added to the returned
		// list are kept in Properties.
		get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = []);
		set => Properties["OutlookCalendars"] = value;
	}

	public bool UseCategories {
		// Defaults to true and writes that default back the first time it is read.
		get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = true);
		set => Properties["UseCategories"] = value;
	}
	
	public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, 
		System.Func<Timeline, string> getDefaultDisplayName) : 
		base(timelineType, typeName, genericTypeName, getDefaultDisplayName) {
	}
}

public class OutlookCalendar
{
	public string Name { get; set; }
	public int Color { get; set; }
	public string OutlookCalendarId { get; set; }
}

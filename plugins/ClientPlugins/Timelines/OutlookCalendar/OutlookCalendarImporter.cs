/*
 * Reads calendar appointments from a running or newly started Outlook through late-bound COM calls
 * and turns them into activities, and lists the calendar folders a user can choose from. GetEvents
 * first loads Outlook categories as groups. For each requested calendar it then keeps only the
 * items that overlap the from–to range, groups each one by category or by subject, and clips its
 * times to the range. GetAllCalendarFolders walks the folder tree through AddChildFolders and
 * collects calendar folders with slash-joined path names and entry ids. Property reads and method
 * calls on Outlook objects go through GetPropertyValue, and COM objects are released with
 * Marshal.ReleaseComObject once the code is done with them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// These match Outlook's enumeration values: a folder's DefaultItemType is compared with 1,
        /// and 9 is passed to GetDefaultFolder.
        /// </summary>
        private const int OlAppointmentItem = 1;
        private const int OlFolderCalendar = 9;

        /// <summary>
        /// Returns activities for appointments that overlap from–to. getNewGroup and getNewActivity
        /// supply fresh instances to fill, and dayStartShift is used only to test all-day events.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            Group group;
            object outlook = null;
            try
            {
                // Attaching to a running Outlook is tried first. A FileNotFoundException whose
                // message says the class is not registered is logged and the attach is retried
                // once; any other FileNotFoundException is rethrown. A COMException from either
                // attempt reaches the outer catch, which starts a new instance from the ProgID
                // instead.
                try
                {
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException ex)
                {
                    if (!ex.Message.Contains("is not registered"))
                    {
                        throw;
                    }

                    ApplicationLog.WriteError(ex);
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException ex)
            {
                ApplicationLog.WriteError(ex);
                var typeOutlook = Type.GetTypeFromProgID("Outlook.Application");
                outlook = Activator.CreateInstance(typeOutlook);
            }
            try
            {
                var session = GetPropertyValue(outlook, "Session", BindingFlags.GetProperty);
                var activities = new List<Activity>();
                var outlookGroups = new OutlookGroups();

                // The MAPI namespace supplies the categories and the default calendar, while the
                // session opens calendars by entry id.
                var nameSpace = GetPropertyValue(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                // ReSharper disable once EmptyGeneralCatchClause
                try
                {
                    // Each Outlook category becomes a group whose name, display key and source id
                    // are its name, with its color index mapped. If reading categories fails with
                    // a COMException, the groups added before the failure are kept, and unmatched
                    // items fall back to the calendar group.
                    var outlookCategories = (IEnumerable)GetPropertyValue(nameSpace, "Categories", BindingFlags.GetProperty);
                    foreach (var category in outlookCategories)
                    {
                        group = getNewGroup();
                        group.DisplayName = GetPropertyValue(category, "Name", BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)GetPropertyValue(category, "Color", BindingFlags.GetProperty));
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException)
                {
                }

                // Outlook applies the overlap test: an item is kept when it starts at or before to
                // and ends at or after from. For a 09:00–17:00 range, a meeting from 08:00 to
                // 09:30 passes and one starting at 17:30 does not. Times are formatted to the
                // minute.
                const string filterFormat = "[Start] <= '{0}' AND [End] >= '{1}'";
                var filter = string.Format(filterFormat, to.ToString("yyyy-MM-dd HH:mm"), from.ToString("yyyy-MM-dd HH:mm"));
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A calendar with no id stands for the default calendar folder; any other
                    // calendar is opened by its stored entry id.
                    var calendarFolder = outlookCalendar.OutlookCalendarId == null ? GetPropertyValue(nameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, OlFolderCalendar) : GetPropertyValue(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    var calendarItems = GetPropertyValue(calendarFolder, "Items", BindingFlags.GetProperty);
                    group = getNewGroup();
                    group.Color = outlookCalendar.Color;
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    // Each calendar gets its own group. SetDefaultGroup swaps out the previous
                    // calendar's group, so uncategorized or unmatched items land in the calendar
                    // they came from.
                    outlookGroups.SetDefaultGroup(group);

                    // The collection is sorted by start and IncludeRecurrences is set before
                    // Restrict, so the restricted set yields the individual occurrences of
                    // recurring appointments.
                    GetPropertyValue(calendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    GetPropertyValue(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedItems = GetPropertyValue(calendarItems, "Restrict", BindingFlags.InvokeMethod, filter);
                    var calEvent = GetPropertyValue(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    // Subject groups are rebuilt for each calendar, so the same subject in two
                    // calendars yields two separate group instances.
                    var groupsBySubject = new Dictionary<string, Group>();

                    // Items are walked with GetFirst and GetNext, which returns null past the last
                    // item and ends the loop. Each item is released before the next one is
                    // fetched.
                    while (calEvent != null)
                    {
                        // Outlook's UTC times are converted to local time so they can be compared
                        // with from and to.
                        DateTime startDate = ((DateTime)GetPropertyValue(calEvent, "StartUTC", BindingFlags.GetProperty)).ToLocalTime();
                        DateTime endDate = ((DateTime)GetPropertyValue(calEvent, "EndUTC", BindingFlags.GetProperty)).ToLocalTime();
                        // Timed items must overlap the range and have a positive length, so an
                        // item from 10:00 to 10:00 is dropped. All-day items only need their
                        // start, passed through FromUnshiftedDateTime, to be no later than the day
                        // start computed from from and dayStartShift; the Restrict filter has
                        // already checked the end.
                        var isAllDayEvent = (bool)GetPropertyValue(calEvent, "AllDayEvent", BindingFlags.GetProperty);

                        //activity in interval?
                        if (!isAllDayEvent && startDate <= to && endDate >= from && startDate < endDate
                            ||
                            isAllDayEvent
                            && startDate.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift))
                        {
                            //activity in interval
                            var subject = GetPropertyValue(calEvent, "Subject", BindingFlags.GetProperty).ToString();
                            var organizer = GetPropertyValue(calEvent, "Organizer", BindingFlags.GetProperty).ToString();
                            var location = GetPropertyValue(calEvent, "Location", BindingFlags.GetProperty).ToString();
                            // The appointment's global id becomes the activity's source id.
                            var actualGlobalAppointmentId = GetPropertyValue(calEvent, "GlobalAppointmentID", BindingFlags.GetProperty).ToString();
                            var body = GetPropertyValue(calEvent, "Body", BindingFlags.GetProperty).ToString();

                            var activity = getNewActivity();
                            activity.SourceId = actualGlobalAppointmentId;
                            // A location is appended when present: subject "Review" in "Room 2" is
                            // shown as "Review @ Room 2".
                            activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : $" @ {location}");
                            var categoriesGiven = GetPropertyValue(calEvent, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                            {
                                // The first listed category picks the group, and a category with
                                // no matching group falls back to this calendar's group.
                                activity.Group = outlookGroups.GetGroup(categoriesGiven);
                            }
                            else
                            {
                                // Groups are keyed by the lower-cased subject, so "Standup" and
                                // "standup" share one group. Its display name and color come from
                                // the first spelling seen.
                                string title = subject;
                                if (!groupsBySubject.ContainsKey(title.ToLower()))
                                {
                                    var subjectGroup = getNewGroup();
                                    subjectGroup.DisplayName = title;
                                    subjectGroup.DisplayKey = subjectGroup.DisplayName;
                                    subjectGroup.Color = RandomColorGenerator.GetRandomColor(title);
                                    subjectGroup.SourceId = title;
                                    groupsBySubject.Add(title.ToLower(), subjectGroup);
                                }

                                activity.Group = groupsBySubject[title.ToLower()];
                            }

                            // The text is the organizer and the body on separate lines, either one
                            // alone when the other is empty, or an empty string when both are
                            // empty.
                            string bodyText = string.IsNullOrEmpty(organizer) == false || string.IsNullOrEmpty(body) == false ? (!string.IsNullOrEmpty(organizer) ? (!string.IsNullOrEmpty(body) ? organizer + Environment.NewLine + body : organizer) : body) : "";
                            activity.TooltipDescription = bodyText;
                            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, bodyText);
                            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, bodyText);

                            // All-day items cover the whole requested range and are marked
                            // inactive instead of using their own times.
                            if (isAllDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range: an 08:00–10:00 meeting
                                // with a 09:00–17:00 range becomes 09:00–10:00.
                                activity.StartTime = from > startDate ? from : startDate;
                                activity.EndTime = to < endDate ? to : endDate;
                            }

                            activities.Add(activity);
                        }
                        Marshal.ReleaseComObject(calEvent);
                        calEvent = GetPropertyValue(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }
                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(session);
                return activities.ToArray();
            }
            finally
            {
                // The Outlook application object is released here, whether reading succeeded or
                // threw.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Always obtains Outlook through its ProgID with Activator.CreateInstance and throws
        /// InvalidOperationException when that ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                var typeOutlook = Type.GetTypeFromProgID("Outlook.Application");
                if (typeOutlook == null)
                {
                    throw new InvalidOperationException("Microsoft Outlook was not found. Check if Motlook is functioning properly.");
                }
                outlook = Activator.CreateInstance(typeOutlook);
                var session = GetPropertyValue(outlook, "Session", BindingFlags.GetProperty);
                var folders = GetPropertyValue(session, "Folders", BindingFlags.GetProperty);

                var listOfCalendars = new List<OutlookCalendarFolder>();
                // The walk starts at the top-level folders with an empty path and level 0.
                AddChildFolders(listOfCalendars, "", folders, 0);

                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(folders);

                return listOfCalendars;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Appends the calendar folders found under allFolders to list. Each name is built as
        /// parentKey/name, and an empty parentKey marks the top level, so top-level names have no
        /// leading slash.
        /// </summary>
        private static void AddChildFolders(List<OutlookCalendarFolder> list, string parentKey, object allFolders, int level)
        {
            var folder = GetPropertyValue(allFolders, "GetFirst", BindingFlags.InvokeMethod);
            while (folder != null)
            {
                try
                {
                    var folderType = GetPropertyValue(folder, "DefaultItemType", BindingFlags.GetProperty);
                    var name = GetPropertyValue(folder, "Name", BindingFlags.GetProperty);
                    if ((int)folderType == OlAppointmentItem)
                    {
                        var id = GetPropertyValue(folder, "EntryId", BindingFlags.GetProperty);

                        list.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(parentKey) ? name.ToString() : $"{parentKey}/{name}",
                            Id = id.ToString()
                        });
                    }

                    var folders = GetPropertyValue(folder, "Folders", BindingFlags.GetProperty);
                    // Levels 0 and 1 are always entered; deeper folders are entered only when they
                    // are calendars. For example, a store at level 0 and its Inbox at level 1 are
                    // searched, so a calendar under Inbox at level 2 is listed, but a non-calendar
                    // folder at level 2 is not entered.
                    if ((int)folderType == OlAppointmentItem || level <= 1)
                    {
                        AddChildFolders(list, string.IsNullOrEmpty(parentKey) ? name.ToString() : $"{parentKey}/{name}", folders, level + 1);
                    }
                    Marshal.ReleaseComObject(folders);
                }
                catch (Exception e)
                {
                    // A failure on one folder is logged and the walk moves on to the next sibling.
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    // The folder is released and the next sibling fetched here, so the loop
                    // advances even after an error.
                    Marshal.ReleaseComObject(folder);
                    folder = GetPropertyValue(allFolders, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-bound member access: bindingFlags selects a property get, a property set or a
        /// method call. args holds the method arguments or, for a set, the new value. On COM
        /// objects this dispatches through IDispatch.
        /// </summary>
        private static object GetPropertyValue(object obj, string propertyName, BindingFlags bindingFlags, params object[] args)
        {
            return obj.GetType().InvokeMember(propertyName, bindingFlags, null, obj, args);
        }
    }
}

/*
 * Wraps the calendar timeline's settings as typed properties over the base Timeline's Properties
 * dictionary, each stored under a key equal to its property name. Getters read through
 * GetPropertyValueOrDefault and setters assign the entry directly, so changing a key string
 * changes which stored value is read.
 */
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>("Color"); }
            set { Properties["Color"] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("AccessToken"); }
            set { Properties["AccessToken"] = value; }
        }

        /// <summary>
        /// The serialized token cache is kept as an int array, with its format recorded separately
        /// under SerializedTokenCacheFormat.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>("SerializedTokenCache"); }
            set { Properties["SerializedTokenCache"] = value; }
        }

        /// <summary>
        /// Expiry is stored as a string, so any caller must parse it before comparing times.
        /// </summary>
        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>("ValidUntilUtc"); }
            set { Properties["ValidUntilUtc"] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat"); }
            set { Properties["SerializedTokenCacheFormat"] = value; }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("ExchangeCalendarId"); }
            set { Properties["ExchangeCalendarId"] = value; }
        }
        /// <summary>
        /// Unlike the single ExchangeCalendarId, this holds several calendar entries as an array.
        /// </summary>
        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>("SelectedCalendars"); }
            set { Properties["SelectedCalendars"] = value; }
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            :base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {}
    }
}

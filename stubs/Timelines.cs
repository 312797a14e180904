// Plain stand-in of the host's timeline, activity and registry types (the host is not part of this project).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;

namespace Finkit.ManicTime.Plugins.Groups
{
    /// <summary>
    /// Gives the host's plugin types just enough shape for timelines, activities and groups to be
    /// built and registered: registries and factories are bare interfaces, and timeline types,
    /// timelines and source types only keep the values their properties expose.
    /// </summary>
    public class Group
    {
        public Guid GroupId { get; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Timelines;

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities => activities;
        public Folder[] Folders => folders;
        public object Timestamp => timestamp;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's protection of stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string protectedValue);
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getName;

        public TimelineType(string spec, string name, Func<string> getName)
        {
            Spec = spec;
            Name = name;
            this.getName = getName;
        }

        /// <summary>
        /// Of this constructor's arguments only name and getName are kept; the icon path and the
        /// description, internal-name and default-display-name delegates are dropped, so Spec stays
        /// null and GetDefaultDisplayName answers with getName.
        /// </summary>
        public TimelineType(string name, string iconPath, Func<string> getName, Func<string> getDescription,
            Func<string> getInternalName, Func<Timeline, string> getDefaultDisplayName)
        {
            Name = name;
            this.getName = getName;
        }

        public string Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    /// <summary>
    /// The getDefaultDisplayName argument is neither stored nor used by this stub.
    /// </summary>
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType => timelineType;
        public string TypeName => typeName;
        public string GenericTypeName => genericTypeName;
        public string DisplayName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>A property as set, or as read from the timeline's JSON.</summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            Properties.TryGetValue(key, out var value);
            return value switch
            {
                T typed => typed,
                JsonElement json => json.Deserialize<T>(),
                _ => default
            };
        }
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
    }

    /// <summary>
    /// getName and order are accepted but not kept.
    /// </summary>
    public class SourceType(string name, Func<string> getName, int order)
    {
        public string Name => name;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string topic) { HelpTopic = topic; return this; }
        public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }
}

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Names of stored timeline properties.</summary>
    public static class StorageTimelineModel
    {
        public const string Email = "Email";
        public const string ExchangeUrl = "ExchangeUrl";
        public const string Password = "Password";
    }
}

// Plain stand-in of the host's plug-in loading and registries (the host is not part of this project).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TimelineTypeAttribute(string name) : Attribute
    {
        public string Name => name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TimelineAttribute(string timelineTypeName) : Attribute
    {
        public string TimelineTypeName => timelineTypeName;
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where one plug-in part lives: its assembly's folder and its own folder under the host's data folder.</summary>
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        public string Spec => spec;
        public string AssemblyDir => assemblyDir;
        public string ContentDir => contentDir;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>The host's timeline store: a timeline is saved back to the JSON file it was loaded from.</summary>
    public class TimelinesMessageClient
    {
        private readonly Dictionary<Timeline, string> paths = new();

        public Timeline Load(Timeline timeline, string path)
        {
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)))
                timeline.Properties[key] = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
                    _ => value
                };
            lock (paths) paths[timeline] = path;
            return timeline;
        }

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            string path;
            lock (paths) paths.TryGetValue(timeline, out path);
            if (path != null)
                File.WriteAllText(path, JsonSerializer.Serialize(timeline.Properties));
            timeline.Timestamp++;
            return Task.FromResult(timeline);
        }
    }
}

namespace HostStandIn
{
    /// <summary>
    /// Loads the plug-ins as the host does: a PluginContext for each part (one namespace of the plug-in assembly),
    /// each IServiceConfigurator run on services that hold the host's own, each [Plugin] class created through DI,
    /// and what they register kept here.
    /// </summary>
    public class PluginHost : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory, ITranslator, IPE, IDisposable
    {
        public readonly Dictionary<string, TimelineType> TimelineTypes = new();
        public readonly Dictionary<string, Func<Timeline>> TimelineFactories = new();
        public readonly Dictionary<string, Func<Activity>> EntityFactories = new();
        public readonly Dictionary<string, SourceType> SourceTypes = new();
        public readonly Dictionary<string, IActivityFetcher> ActivityFetchers = new();
        public readonly Dictionary<string, IDayViewLoader> DayViewLoaders = new();
        public readonly Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories = new();
        public readonly List<object> Plugins = new();
        private readonly ServiceProvider services;

        public PluginHost(string dataDir, Assembly pluginAssembly)
        {
            Settings = new GlobalAppSettings(dataDir);
            var collection = new ServiceCollection()
                .AddSingleton(Settings)
                .AddSingleton<ITranslator>(this)
                .AddSingleton<ITimelineTypeRegistry>(this)
                .AddSingleton<ISourceTypeRegistry>(this)
                .AddSingleton<ITimelineFactory>(this)
                .AddSingleton<ITimelineEntityFactory>(this)
                .AddSingleton<IPE>(this)
                .AddSingleton<TimelinesMessageClient>();
            var assemblyDir = Path.GetDirectoryName(pluginAssembly.Location);
            var parts = LoadableTypes(pluginAssembly)
                .Where(t => t.IsClass && !t.IsAbstract && (typeof(IServiceConfigurator).IsAssignableFrom(t) || t.IsDefined(typeof(PluginAttribute))))
                .GroupBy(t => t.Namespace)
                .ToDictionary(g => new PluginContext(g.Key, assemblyDir, Path.Combine(dataDir, "Plugins", g.Key)), g => g.ToArray());

            using (var hostServices = collection.BuildServiceProvider())
                foreach (var (context, types) in parts)
                    foreach (var type in types.Where(typeof(IServiceConfigurator).IsAssignableFrom))
                        ((IServiceConfigurator)Create(type, hostServices, context)).ConfigureServices(collection);

            services = collection.BuildServiceProvider();
            foreach (var (context, types) in parts)
                foreach (var type in types.Where(t => t.IsDefined(typeof(PluginAttribute))))
                    Plugins.Add(CreatePlugin(type, context));
        }

        public GlobalAppSettings Settings { get; }

        /// <summary>The assembly's types; without WPF (not on this machine) the WPF pages are left out.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        public IServiceProvider Services => services;

        public TimelinesMessageClient TimelineStore => services.GetRequiredService<TimelinesMessageClient>();

        /// <summary>The document retrievers in the order the host asks them.</summary>
        public IDocumentRetreiver[] DocumentRetrievers => services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 10)
            .ToArray();

        /// <summary>Asks the retrievers in turn; one that throws is logged and the host goes on to the next.</summary>
        public (DocumentInfo Document, IDocumentRetreiver AnsweredBy, List<(IDocumentRetreiver Retriever, Exception Error)> Errors) GetDocument(ApplicationInfo application)
        {
            var errors = new List<(IDocumentRetreiver, Exception)>();
            foreach (var retriever in DocumentRetrievers)
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    if (document != null)
                        return (document, retriever, errors);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError($"{retriever.GetType().Name} failed", ex);
                    errors.Add((retriever, ex));
                }
            }
            return (null, null, errors);
        }

        public Timeline LoadTimeline(string sourceTypeName, string path)
        {
            var timeline = Create(sourceTypeName, sourceTypeName);
            return TimelineStore.Load(timeline, path);
        }

        /// <summary>The day view of one day: the loader's result, or the error it reported.</summary>
        public Activity[] LoadDay(Timeline timeline, DateTime day)
        {
            var dayInt = day.ToTimeInt();
            TimeSpan shift = Settings.GetSnapshot().GetDayStartShift();
            var result = new TaskCompletionSource<Activity[]>();
            DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
                WindowsDayStartShiftHelper.AsStartDateTime(dayInt, shift),
                WindowsDayStartShiftHelper.AsEndDateTime(dayInt, shift),
                (loaded, error) =>
                {
                    if (error != null) result.TrySetException(error);
                    else result.TrySetResult(loaded[timeline].Activities);
                });
            return result.Task.GetAwaiter().GetResult();
        }

        public Activity[] Fetch(Timeline timeline, DateTime from, DateTime to) =>
            ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, from.ToTimeInt(), to.ToTimeInt(), null, DefaultNodeBehavior.Include).ToArray();

        private object CreatePlugin(Type type, PluginContext context)
        {
            var plugin = Create(type, services, context);
            var typesByKey = new Dictionary<string, TimelineType>();
            foreach (var method in type.GetMethods())
            {
                if (method.GetCustomAttribute<TimelineTypeAttribute>() is { } typeAttribute)
                {
                    var timelineType = (TimelineType)method.Invoke(plugin, Arguments(method, services, context, null));
                    typesByKey[typeAttribute.Name] = timelineType;
                    RegisterTimeline(timelineType);
                }
            }
            foreach (var method in type.GetMethods())
            {
                if (method.GetCustomAttribute<TimelineAttribute>() is { } timelineAttribute)
                {
                    var timelineType = typesByKey[timelineAttribute.TimelineTypeName];
                    RegisterTimelineFactory(timelineAttribute.TimelineTypeName,
                        () => (Timeline)method.Invoke(plugin, Arguments(method, services, context, timelineType)));
                }
            }
            return plugin;
        }

        private static object Create(Type type, IServiceProvider provider, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(Arguments(constructor, provider, context, null));
        }

        /// <summary>Each parameter from DI; a PluginContext is the part's, a Func&lt;T&gt; resolves T from the provider.</summary>
        private static object[] Arguments(MethodBase method, IServiceProvider provider, PluginContext context, TimelineType timelineType) =>
            method.GetParameters().Select(p =>
                p.ParameterType == typeof(PluginContext) ? context :
                p.ParameterType == typeof(TimelineType) ? timelineType :
                p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(p.ParameterType.GetGenericArguments()[0]).Invoke(null, [provider])
                    : provider.GetRequiredService(p.ParameterType)).ToArray();

        private static Func<T> Factory<T>(IServiceProvider provider) => provider.GetRequiredService<T>;

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => EntityFactories[timelineTypeName] = createActivity;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            WizardFactories[sourceTypeName] = createViewModel;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class =>
            typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TimelineType.Name, out var createActivity)
                ? createActivity() as T
                : Activator.CreateInstance<T>();

        public string GetTranslation(string key) => key;

        /// <summary>The stand-in keeps stored values as they are given.</summary>
        public string Decrypt(string protectedValue) => protectedValue;

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>())
                plugin.Dispose();
            services.Dispose();
            Settings.Dispose();
        }
    }
}

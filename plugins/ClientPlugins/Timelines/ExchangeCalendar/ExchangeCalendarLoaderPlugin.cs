/*
 * Registers the Exchange calendar integration with the host while the plugin is constructed, using
 * services the host injects. It registers a timeline type that allows several instances, factories
 * for its timelines and their entities, and a source type with help topic, icon and description.
 * The activity fetcher, add-timeline view-model factory and day view loader are then registered
 * for that source. Every registration is keyed by ExchangeCalendarLoaderPluginConstants, whose
 * source and timeline type names are the same string.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// These strings are the lookup keys for every registration in ExchangeCalendarPlugin.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// A translation key, not display text; the translator resolves it each time the name lambdas
    /// run.
    /// </summary>
    private const string PluginName = "ManicTime.Plugin.ExchangeCalendar.Name";
    
    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // The name is given as a lambda, so the translation is looked up on each call rather than
        // once.
        var exchangeCalendarTimelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(PluginName))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(exchangeCalendarTimelineType);

        // Each factory call creates a new ExchangeCalendarTimeline tied to the type registered
        // above, and its default display name comes from that type.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(
                exchangeCalendarTimelineType,
                "",
                "Exchange Calendar",
                t => t.TimelineType.GetDefaultDisplayName()));
        
        // This timeline's entities are created as SingleGroupActivity, which matches the single
        // group that ExchangeCalendarImporter gives each activity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation(PluginName), 0)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("1_ManicTime_Client_SDK/ClientPlugins/Timelines/ExchangeCalendar/Images/exchange_calendar_32.png")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description.2")));

        // The one injected fetcher instance is registered for the source type.
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            exchangeCalendarActivityFetcher);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterDayViewLoader(
            ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            loader);
    }
}

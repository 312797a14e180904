/*
 * Registers the Outlook calendar timeline and source with the host's registries while the plugin
 * is constructed, taking every dependency through the constructor. The timeline type is registered
 * first, and the factory closure reuses that same instance, so each timeline it creates refers to
 * the registered type. The source type, activity fetcher, wizard view model factory and day view
 * loader are all keyed by SourceTypeName, which holds the same string as TimelineTypeName.
 */
using System;
using System.Runtime.CompilerServices;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    const string NameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // Multiple instances are allowed, so more than one Outlook calendar timeline can be added.
        var outlookCalendarTimelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                () => translator.GetTranslation(NameKey))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(outlookCalendarTimelineType);

        // Each call creates a new timeline with an empty type name, which takes its display name
        // from the shared type's default.
        timelineTypeRegistry.RegisterTimelineFactory(
            TimelineTypeName,
            () => new OutlookCalendarTimeline(
                outlookCalendarTimelineType,
                "",
                "Outlook Calendar",
                t => t.TimelineType.GetDefaultDisplayName()));

        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameKey), 0)
            .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
    }
}

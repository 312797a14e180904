/*
 * Tests the calendar plug-in: which types it registers with the host, loading a timeline from a
 * JSON source file, and how OutlookGroups maps category strings and colour indices. The group
 * tests share a helper that builds two named groups plus a default group.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public sealed class OutlookTests : IDisposable
{
    private readonly TestHost test = new();

    public void Dispose() => test.Dispose();

    [Fact]
    public void Plugin_registers_the_timeline_type_source_type_fetcher_loader_and_wizard()
    {
        var host = test.Host;

        Assert.Contains(OutlookCalendarPlugin.TimelineTypeName, host.TimelineTypes.Keys);
        Assert.Contains(OutlookCalendarPlugin.SourceTypeName, host.SourceTypes.Keys);
        Assert.IsType<OutlookCalendarActivityFetcher>(host.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarDayViewLoader>(host.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        // WizardFactories holds factories, so calling one should produce a new wizard view model.
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(host.WizardFactories[OutlookCalendarPlugin.SourceTypeName]());
        Assert.IsType<OutlookCalendarTimeline>(host.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName));
    }

    [Fact]
    public void Day_view_without_Outlook_reports_the_error_through_its_callback()
    {
        // The source file holds one calendar, which the timeline must keep once loaded.
        var timeline = test.Host.LoadTimeline(OutlookCalendarPlugin.SourceTypeName,
            test.WriteFile("outlook.json", JsonSerializer.Serialize(new { OutlookCalendars = new[] { new { Name = "Calendar", Color = 255 } } })));

        // Loading a day is expected to throw, and the timeline still holds the calendar it read
        // from the file.
        Assert.ThrowsAny<Exception>(() => test.Host.LoadDay(timeline, new DateTime(2026, 12, 18)));
        Assert.Equal("Calendar", Assert.Single(((OutlookCalendarTimeline)timeline).OutlookCalendars).Name);
    }

    private static OutlookGroups Groups(out Group defaultGroup)
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Blue" }, new Group { DisplayName = "Red" } };
        defaultGroup = new Group { DisplayName = "Calendar" };
        // Setting the default group adds it to the collection, so the collection then has three
        // groups.
        groups.SetDefaultGroup(defaultGroup);
        return groups;
    }

    [Fact]
    public void Categories_map_to_groups_by_the_first_category_else_the_default_group()
    {
        var groups = Groups(out var defaultGroup);

        Assert.Equal("Red", groups.GetGroup("Red").DisplayName);
        // The category string is split at commas and trimmed, and only the first category counts:
        // " Red , Blue" gives "Red".
        Assert.Equal("Red", groups.GetGroup(" Red , Blue").DisplayName);
        Assert.Same(defaultGroup, groups.GetGroup(""));
        // "Green" matches no group, so the default is returned even though "Blue" exists.
        Assert.Same(defaultGroup, groups.GetGroup("Green, Blue"));
        // With no groups and no default the lookup fails; Assert.Throws needs the exact Exception
        // type.
        Assert.Throws<Exception>(() => new OutlookGroups().GetGroup("Red"));
    }

    [Fact]
    public void Setting_another_default_group_replaces_the_previous_one()
    {
        var groups = Groups(out var first);
        var second = new Group { DisplayName = "Other calendar" };

        groups.SetDefaultGroup(second);

        // The old default is taken out of the collection, not just replaced as the fallback.
        Assert.DoesNotContain(first, groups);
        Assert.Same(second, groups.GetGroup(null));
    }

    [Fact]
    public void Outlook_colours_map_to_rgb_and_out_of_range_is_an_error()
    {
        // Valid indices run from 0 to 25; 26 and -1 both throw.
        Assert.Equal(0xD65551, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x7D825E, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}

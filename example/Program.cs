// The example host: loads the plug-ins through the host stand-in and runs one job from the command line.
// The host's data folder is HOST_DATA_DIR, or "PluginHost" in the local application data folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// An unset or empty HOST_DATA_DIR falls back to the PluginHost folder under local application
// data; the property pattern rejects both null and a zero-length value.
var dataDir = Environment.GetEnvironmentVariable("HOST_DATA_DIR") is { Length: > 0 } dir
    ? dir
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PluginHost");
// The host is disposed when the program returns from any case below. It is given the assembly that
// holds ExchangeCalendarPlugin.
using var host = new PluginHost(dataDir, typeof(ExchangeCalendarPlugin).Assembly);

// With no arguments FirstOrDefault gives null. Like an unknown command or a wrong argument count,
// that reaches the usage text.
switch (args.FirstOrDefault())
{
    case "plugins":
        Console.WriteLine("plug-ins: " + string.Join(", ", host.Plugins.Select(p => p.GetType().Name)));
        Console.WriteLine("timeline types: " + string.Join(", ", host.TimelineTypes.Keys));
        Console.WriteLine("timeline factories: " + string.Join(", ", host.TimelineFactories.Keys));
        Console.WriteLine("source types: " + string.Join(", ", host.SourceTypes.Keys));
        Console.WriteLine("activity fetchers: " + string.Join(", ", host.ActivityFetchers.Select(f => $"{f.Key} ({f.Value.GetType().Name})")));
        Console.WriteLine("day view loaders: " + string.Join(", ", host.DayViewLoaders.Select(l => $"{l.Key} ({l.Value.GetType().Name})")));
        Console.WriteLine("add-timeline wizards: " + string.Join(", ", host.WizardFactories.Keys));
        Console.WriteLine("document retrievers: " + string.Join(", ", host.DocumentRetrievers.Select(r => r.GetType().Name)));
        return 0;

    case "documents" when args.Length >= 3:
        var (document, answeredBy, errors) = host.GetDocument(new ApplicationInfo
        {
            ProcessName = args[1],
            WindowTitle = args[2],
            ProductMajorPart = args.Length > 3 ? int.Parse(args[3]) : null,
            ProcessId = args.Length > 4 ? int.Parse(args[4]) : Environment.ProcessId
        });
        // Each retriever that failed is printed with the message of its innermost exception.
        foreach (var (retriever, error) in errors)
            Console.WriteLine($"{retriever.GetType().Name} error: {error.GetType().Name}: {error.GetBaseException().Message}");
        Console.WriteLine(document == null
            ? "no retriever named a document"
            : $"{answeredBy.GetType().Name}: DocumentGroupName={document.DocumentGroupName} DocumentName={document.DocumentName} DocumentType={document.DocumentType}");
        return 0;

    // day takes exactly four arguments and fetch exactly five. The timeline file is always last
    // (args[^1]), so args[2] is the day or start and args[3] is the end.
    case "day" when args.Length == 4:
    case "fetch" when args.Length == 5:
        try
        {
            var timeline = host.LoadTimeline(args[1], args[^1]);
            // Dates are parsed with the invariant culture, so the same command line works under
            // any machine locale.
            var activities = args[0] == "day"
                ? host.LoadDay(timeline, DateTime.Parse(args[2], CultureInfo.InvariantCulture))
                : host.Fetch(timeline, DateTime.Parse(args[2], CultureInfo.InvariantCulture), DateTime.Parse(args[3], CultureInfo.InvariantCulture));
            // Output is sorted by start. A missing group prints an empty name and color, and a
            // color prints as six hex digits.
            foreach (var a in activities.OrderBy(a => a.StartTime))
                Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm} | {a.Group?.DisplayName} | #{a.Group?.Color:X6} | {a.DisplayName} | {(a.IsActive ? "active" : "inactive")}");
            Console.WriteLine($"{activities.Length} activities");
            return 0;
        }
        catch (Exception ex)
        {
            // Prints every exception in the InnerException chain, outermost first.
            for (var cause = ex; cause != null; cause = cause.InnerException)
                Console.WriteLine($"error: {cause.GetType().Name}: {cause.Message}");
            // Exit codes are 0 on success, 1 when day or fetch fails, and 2 after the usage text.
            return 1;
        }

    default:
        Console.WriteLine("""
            usage: example plugins
                   example documents <process name> "<window title>" [product major version] [process id]
                   example day <source type name> <date> <timeline.json>
                   example fetch <source type name> <from date> <to date> <timeline.json>
            """);
        return 2;
}

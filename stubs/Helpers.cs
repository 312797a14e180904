// Plain stand-in of the host's shared helpers, logging, settings and time types (the host is not part of this project).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared
{
    public static class Literals
    {
        public const string TaskRulesFileName = "applicationRules.txt";
        public const string Comment = "#";
        public const string DocumentTypeDocument = "Document";
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log: here the standard error stream.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) =>
            Console.Error.WriteLine("info: " + (args.Length == 0 ? message : string.Format(message, args)));

        public static void WriteError(string message, Exception ex = null) =>
            Console.Error.WriteLine("error: " + message + (ex == null ? "" : " " + ex.Message));

        public static void WriteError(Exception ex) => Console.Error.WriteLine("error: " + ex.GetBaseException().Message);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

        /// <summary>"#rrggbb" to the host's RGB colour.</summary>
        public static int ToRgb(string hex) => ToArgb(hex) & 0xFFFFFF;

        public static int ToArgb(this string hex) => unchecked((int)0xFF000000) | Convert.ToInt32(hex.TrimStart('#'), 16);
    }

    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string seed) =>
            seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)) & 0xFFFFFF;
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static bool IsAnyOfIgnoringCase(this string value, params string[] values) =>
            values.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset value) => value.ToString("o");
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string source) =>
            string.IsNullOrEmpty(source) || source == displayName ? displayName : displayName + Environment.NewLine + source;

        public static string GetPluginDetailsDescription(this string displayName, string source) =>
            string.IsNullOrEmpty(source) || source == displayName ? null : source;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class TimeIntExtensions
    {
        public static readonly DateTime DayZero = new(2000, 1, 1);

        /// <summary>The host's day number: one a day, as the activity fetchers step them.</summary>
        public static int ToTimeInt(this DateTime value) => (int)(value.Date - DayZero).TotalDays;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.Time;

    /// <summary>How long after midnight the user's day starts.</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift shift) => shift.Shift;
    }

    public static class DayStartShiftExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new(settings.Get<TimeSpan?>(AppSettingKeys.DayStartShift) ?? TimeSpan.Zero);

        /// <summary>A local time moved back by the shift, onto the calendar day it belongs to.</summary>
        public static DateTime GetShiftedTime(this DateTime value, TimeSpan dayStartShift) => value - dayStartShift;

        public static DateTime AsStartDate(this DateTime value, TimeSpan dayStartShift) => value - dayStartShift;

        public static DateTime FromUnshiftedDateTime(this DateTime value) => value;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift) =>
            TimeIntExtensions.DayZero.AddDays(day) + dayStartShift;

        /// <summary>The last moment of the day: the day's window is [start, end].</summary>
        public static DateTime AsEndDateTime(int day, TimeSpan dayStartShift) =>
            AsStartDateTime(day + 1, dayStartShift).AddTicks(-1);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class AppSettingKeys
    {
        public const string UseLocalApplicationRules = "UseLocalApplicationRules";
        public const string DayStartShift = "DayStartShift";
        public const string Office365GraphBaseUrl = "Office365GraphBaseUrl";
        public const string GoogleCalendarBaseUrl = "GoogleCalendarBaseUrl";
    }

    public interface IGlobalAppSettingsSnapshot
    {
        string DataDirectory { get; }

        T Get<T>(string key);
    }

    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.DataDirectory;
    }

    /// <summary>The host's settings: settings.json in the host's data folder, read again when it changes.</summary>
    public class GlobalAppSettings : IDisposable
    {
        public const string FileName = "settings.json";
        private readonly string dataDir;
        private readonly FileSystemWatcher watcher;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();
        private Snapshot snapshot;

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            snapshot = Read();
            watcher = new FileSystemWatcher(dataDir, FileName) { EnableRaisingEvents = true };
            watcher.Changed += (_, _) => Reload();
            watcher.Created += (_, _) => Reload();
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(object owner = null, bool refresh = false) => snapshot;

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (subscribers) subscribers.Add(onChanged);
            return new Subscription(() => { lock (subscribers) subscribers.Remove(onChanged); });
        }

        public void Reload()
        {
            snapshot = Read();
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers) current = subscribers.ToArray();
            foreach (var subscriber in current)
            {
                try { subscriber(snapshot); }
                catch (Exception ex) { Logging.ApplicationLog.WriteError(ex); }
            }
        }

        private Snapshot Read()
        {
            var path = Path.Combine(dataDir, FileName);
            var values = new Dictionary<string, JsonElement>();
            try
            {
                if (File.Exists(path))
                    values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                Logging.ApplicationLog.WriteError($"Settings not read from {path}", ex);
            }
            return new Snapshot(dataDir, values);
        }

        public void Dispose() => watcher.Dispose();

        private class Snapshot(string dataDirectory, Dictionary<string, JsonElement> values) : IGlobalAppSettingsSnapshot
        {
            public string DataDirectory => dataDirectory;

            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

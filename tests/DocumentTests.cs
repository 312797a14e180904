/*
 * Tests how the host finds the document behind a window from its process name, title and product
 * major version. The constructor points XDG_DATA_HOME at a folder inside a fresh TestHost data
 * folder, and each test writes a binary cache file there before calling the host. Dispose clears
 * the variable before the folder is deleted. The variable is process-wide, so these tests rely on
 * TestHost's assembly attribute turning off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public sealed class DocumentTests : IDisposable
{
    private readonly TestHost test = new();
    private readonly string localAppData;

    public DocumentTests()
    {
        localAppData = Path.Combine(test.DataDir, "local");
        // Redirects the per-user data location into this test's own folder, so the cache written
        // below is found there rather than in the real profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", localAppData);
    }

    public void Dispose()
    {
        // Cleared first so that later tests do not resolve paths into a folder that is about to be
        // deleted.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        test.Dispose();
    }

    /// <summary>Writes Revu's Cache.arx in the layout DocumentReader reads.</summary>
    private void WriteCacheArx(int version, params (string Directory, string FileName, DateTime Saved)[] records)
    {
        // The folder name carries the version, so a lookup for another major version finds no
        // cache.
        var path = Path.Combine(localAppData, "Bluebeam Software", $"Revu {version}", "Cache.arx");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // BinaryWriter writes each string with a length prefix in UTF-8.
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        // Header: a uint, a long, then the record count as a uint, which must equal the number of
        // records that follow.
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)records.Length);
        foreach (var (directory, fileName, saved) in records)
        {
            // Each record is a long, a bool, the directory, the file name, the save time as ticks,
            // an int and two strings; the reader must step over the trailing fields to reach the
            // next record.
            writer.Write(0L);
            writer.Write(true);
            writer.Write(directory);
            writer.Write(fileName);
            writer.Write(saved.Ticks);
            writer.Write(3);
            writer.Write("hash");
            writer.Write(" 1-3 ");
        }
    }

    /// <summary>
    /// The default version of 21 matches the folder WriteCacheArx(21, ...) uses; passing null or
    /// another version tests the version check. Only the Document part of the returned tuple is
    /// kept.
    /// </summary>
    private DocumentInfo Ask(string process, string title, int? version = 21) =>
        test.Host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProductMajorPart = version, ProcessId = 1 }).Document;

    [Fact]
    public void Revu_window_names_the_cached_document()
    {
        WriteCacheArx(21, ("/plans/site", "Parking-Layout-Arch.pdf", new DateTime(2026, 12, 1)));

        var document = Ask("Revu", "Parking-Layout-Arch.pdf - Revu");

        // The group name is the bare file name, while the document name joins the cached directory
        // to it.
        Assert.Equal("Parking-Layout-Arch.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/plans/site", "Parking-Layout-Arch.pdf"), document.DocumentName);
        Assert.Equal("Bluebeam", document.DocumentType);
    }

    [Fact]
    public void Revu_takes_the_newest_record_of_a_name_and_answers_sumatrapdf_too()
    {
        // Three records share one file name; the newest save time wins even though it sits in the
        // middle, so the answer is the "/new" path.
        WriteCacheArx(21,
            ("/old", "Parking-Layout-Arch.pdf", new DateTime(2026, 1, 1)),
            ("/new", "Parking-Layout-Arch.pdf", new DateTime(2026, 6, 1)),
            ("/older", "Parking-Layout-Arch.pdf", new DateTime(2025, 1, 1)));

        // A trailing asterisk after the name in the title still matches.
        Assert.Equal(Path.Combine("/new", "Parking-Layout-Arch.pdf"), Ask("Revu", "Parking-Layout-Arch.pdf* - Revu").DocumentName);
        // A second process name is served from the same cache.
        Assert.Equal(Path.Combine("/new", "Parking-Layout-Arch.pdf"), Ask("SumatraPDF", "Parking-Layout-Arch.pdf - SumatraPDF").DocumentName);
        // A title without the extension still finds the record.
        Assert.Equal(Path.Combine("/new", "Parking-Layout-Arch.pdf"), Ask("Revu", "Parking-Layout-Arch - Revu").DocumentName);
    }

    [Fact]
    public void Revu_answers_none_without_a_record_a_title_match_a_version_or_a_cache()
    {
        WriteCacheArx(21, ("/plans", "Parking-Layout-Arch.pdf", new DateTime(2026, 12, 1)));

        // No record has this name.
        Assert.Null(Ask("Revu", "Other.pdf - Revu"));
        // The title has no part before the separator.
        Assert.Null(Ask("Revu", "Revu"));
        // No product version.
        Assert.Null(Ask("Revu", "Parking-Layout-Arch.pdf - Revu", null));
        // Version 20 has no cache folder.
        Assert.Null(Ask("Revu", "Parking-Layout-Arch.pdf - Revu", 20));
    }

    [Fact]
    public void A_failing_retriever_is_reported_and_the_host_goes_on()
    {
        foreach (var process in new[] { "Inventor", "WINPROJ", "acad" })
        {
            // The third tuple item lists each retriever that failed together with its exception.
            var (document, _, errors) = test.Host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = "x", ProcessId = 1 });

            Assert.Null(document);
            Assert.Contains(errors, e => e.Retriever.GetType().Name == "AutoCADRetriever");
            // For each process but "acad", a COMException must also appear among the errors.
            if (process != "acad")
                Assert.Contains(errors, e => e.Error is System.Runtime.InteropServices.COMException);
        }
    }
}

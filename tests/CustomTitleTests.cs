/*
 * Checks how a plug-in names documents from window titles with tab-separated rule files: a local
 * file in the plug-in's folder is tried before a common file beside the plug-in assembly. It also
 * covers moving an older rules file out of the data folder, reloading after an edit, and a
 * jump-list lookup switched by a setting. The common file and XDG_CONFIG_HOME belong to the whole
 * process, so Dispose clears both after each test. Rule edits and setting changes made mid-test
 * are awaited with Eventually, since the plug-in may pick them up later.
 */
using System;
using System.IO;
using System.Threading;
using ClientPlugins.Timelines.ExchangeCalendar;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public sealed class CustomTitleTests : IDisposable
{
    private const string Part = "Plugins.CustomTitle";
    /// <summary>
    /// One path serves every test; Dispose deletes the file so its rules do not reach later tests.
    /// </summary>
    private static readonly string CommonRulesFile = Path.Combine(Path.GetDirectoryName(typeof(ExchangeCalendarPlugin).Assembly.Location), "applicationRules.txt");
    private readonly TestHost test = new();
    private int processId;

    private string LocalRulesFile => Path.Combine(test.PluginDir(Part), "applicationRules.txt");

    public void Dispose()
    {
        File.Delete(CommonRulesFile);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        test.Dispose();
    }

    /// <summary>Each call asks as a new window, so the host's per-window cache does not answer.</summary>
    private DocumentInfo Ask(string process, string title) =>
        test.Host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = ++processId }).Document;

    /// <summary>
    /// The plug-in folder may not exist yet, and File.WriteAllLines does not create folders.
    /// </summary>
    private void WriteLocalRules(params string[] lines)
    {
        Directory.CreateDirectory(test.PluginDir(Part));
        File.WriteAllLines(LocalRulesFile, lines);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a condition
    /// that is still false fails the test.
    /// </summary>
    private static void Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public void Window_title_names_the_document_by_the_first_matching_rule_local_then_common()
    {
        // Columns are tab-separated: the process, then the title pattern; the fifth column gives
        // the document name and the eighth ($1, second) replaces the group name. Both notepad
        // rules match report.txt - Notepad, and the first wins, giving report.txt rather than
        // second. For plan.doc - Word, (.+)\.doc captures plan for the group and the fifth column
        // gives plan.doc; gedit works the same way, with notes.txt as the group and notes as the
        // name.
        WriteLocalRules("notepad\t^(.+) - Notepad$\t\t\t\t\t\t$1", "notepad\t^(.+)$\t\t\t\t\t\tsecond");
        File.WriteAllLines(CommonRulesFile, ["winword\t^(?:(.+)\\.docx|(.+)\\.doc|(.+)) - Word$\t\t\t^(.+) - Word$\t\t$1", "gedit\t^(.+) - gedit$\t\t\t^(.+)\\.txt - gedit$"]);

        // Process names match regardless of case: Notepad meets the notepad rule.
        var notepad = Ask("Notepad", "report.txt - Notepad");
        var word = Ask("winword", "plan.doc - Word");
        var gedit = Ask("gedit", "notes.txt - gedit");

        // Without a name column the name repeats the group name; the type is Document.
        Assert.Equal(("report.txt", "report.txt", "Document"), (notepad.DocumentGroupName, notepad.DocumentName, notepad.DocumentType));
        Assert.Equal(("plan", "plan.doc"), (word.DocumentGroupName, word.DocumentName));
        Assert.Equal(("notes.txt", "notes"), (gedit.DocumentGroupName, gedit.DocumentName));
        // No rule exists for calc, so a matching title alone gives no document.
        Assert.Null(Ask("calc", "report.txt - Notepad"));
    }

    [Fact]
    public void Rule_reader_skips_comments_and_lines_without_a_tab_and_reads_missing_columns_as_none()
    {
        // Only the last line counts: # starts a comment, a line with no tab is skipped, and a
        // leading tab leaves the process column empty, so that rule matches no process. If any of
        // the first three were read, ^(.+)$ would match every notepad title.
        WriteLocalRules(
            "# notepad\t^(.+)$\t\t\t\t\t\tcomment",
            "notepad ^(.+)$",
            "\tnotepad\t^(.+)$\t\t\t\t\t\tno process",
            "notepad\t^(?:(.+)\\.txt|(.+)\\.md|(.+)) - Notepad$");

        var document = Ask("notepad", "todo.md - Notepad");

        Assert.Equal(("todo", "todo"), (document.DocumentGroupName, document.DocumentName));
        // The only rule needs " - Notepad" in the title, so this title gets no document.
        Assert.Null(Ask("notepad", "no rule matches this"));
    }

    [Fact]
    public void Editing_the_local_rules_file_changes_the_next_answer()
    {
        WriteLocalRules("notepad\t^(.+) - Notepad$\t\t\t\t\t\tfirst");
        Assert.Equal("first", Ask("notepad", "a - Notepad").DocumentGroupName);

        // The rewritten rules may be picked up only after a delay, so the new answer is awaited.
        WriteLocalRules("notepad\t^(.+) - Notepad$\t\t\t\t\t\tsecond");

        Eventually(() => Ask("notepad", "a - Notepad").DocumentGroupName == "second");
    }

    [Fact]
    public void Creating_the_plugin_creates_the_local_rules_file_with_the_template()
    {
        // Reading Host creates the plug-in, which writes the template into the local rules file.
        _ = test.Host;

        var template = File.ReadAllText(LocalRulesFile);
        // The template starts with a comment line and holds no rule that matches notepad titles.
        Assert.StartsWith("#", template);
        Assert.Null(Ask("notepad", "a - Notepad"));
    }

    [Fact]
    public void Creating_the_plugin_moves_the_data_folders_rules_into_the_local_rules_file()
    {
        // An applicationRules.json in the data folder holds the same tab-separated rules; creating
        // the plug-in moves its text unchanged into the local file and removes the original.
        var moved = test.WriteFile("applicationRules.json", "notepad\t^(.+) - Notepad$\t\t\t\t\t\tmoved\n");

        Assert.Equal("moved", Ask("notepad", "a - Notepad").DocumentGroupName);
        Assert.False(File.Exists(moved));
        Assert.Equal("notepad\t^(.+) - Notepad$\t\t\t\t\t\tmoved\n", File.ReadAllText(LocalRulesFile));
    }

    [Fact]
    public void Creating_the_plugin_deletes_data_folder_rules_that_hold_only_the_template()
    {
        string template;
        // A separate host, disposed at once, supplies the template text exactly as the plug-in
        // writes it.
        using (var first = new TestHost())
        {
            _ = first.Host;
            template = File.ReadAllText(Path.Combine(first.PluginDir(Part), "applicationRules.txt"));
        }
        // A leftover file holding only the template is removed, and the local file still holds the
        // template.
        var leftOver = test.WriteFile("applicationRules.json", template);

        _ = test.Host;

        Assert.False(File.Exists(leftOver));
        Assert.Equal(template, File.ReadAllText(LocalRulesFile));
    }

    [Fact]
    public void Local_application_rules_setting_turns_the_jump_list_lookup_on_and_off()
    {
        // XDG_CONFIG_HOME points the jump-list lookup into the test's data folder, where the
        // automaticDestinations-ms file lists one path and one timestamp per line, separated by a
        // tab.
        var config = Path.Combine(test.DataDir, "config");
        var jumpLists = Directory.CreateDirectory(Path.Combine(config, "Microsoft", "Windows", "Recent", "AutomaticDestinations")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        File.WriteAllLines(Path.Combine(jumpLists, "app.automaticDestinations-ms"),
        [
            "/docs/old/report.txt\t2026-01-01T10:00:00Z",
            "/docs/new/report.txt\t2026-06-01T10:00:00Z",
            "/docs/other.txt\t2026-12-01T10:00:00Z"
        ]);
        WriteLocalRules("notepad\t^(.+) - Notepad$\t\t\t\t\t\t$1");
        test.WriteSettings(new { UseLocalApplicationRules = true });

        // With the setting on, report.txt resolves to the listed report.txt path with the later
        // timestamp; other.txt is newer but has another file name. A title whose file is not
        // listed keeps the name from the rule.
        Assert.Equal("/docs/new/report.txt", Ask("notepad", "report.txt - Notepad").DocumentName);
        Assert.Equal("missing.txt", Ask("notepad", "missing.txt - Notepad").DocumentName);

        // Turning the setting off takes effect later, so the plain name is awaited.
        test.WriteSettings(new { UseLocalApplicationRules = false });

        Eventually(() => Ask("notepad", "report.txt - Notepad").DocumentName == "report.txt");
    }
}

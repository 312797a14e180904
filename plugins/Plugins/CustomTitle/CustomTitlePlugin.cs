/*
 * Keeps the jump list retriever's on/off state in step with the UseLocalApplicationRules setting,
 * and prepares the local rules file that the title retriever reports. The constructor applies the
 * current settings snapshot and then moves an applicationRules.json file from the data directory
 * into the local rules path, unless either file holds only the placeholder content. If no local
 * rules file exists after that, the constructor writes the placeholder there. It then subscribes
 * to settings changes. File errors are logged rather than thrown.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using JumpList;

#pragma warning disable CS8081,CS1591

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _subscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        IGlobalAppSettingsSnapshot localAppSettings = appSettings.GetSnapshot();
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        // This call must come after the jump list retriever field is assigned, because
        // UpdateUsingLocalRules uses it.
        UpdateUsingLocalRules(localAppSettings);
        _customTitleRetreiver = customTitleRetreiver;
        CopyOrMoveTemporaryPath(
            Path.Combine(localAppSettings.DataDir(), "applicationRules.json"),
            _customTitleRetreiver.GetLocalRulesFilePath());
        TouchFile(_customTitleRetreiver.GetLocalRulesFilePath());
        _subscription = appSettings.SafeSubscribe(UpdateUsingLocalRules);
    }

    private void UpdateUsingLocalRules(IGlobalAppSettingsSnapshot localAppSettings)
    {
        // A missing setting reads as null, and GetValueOrDefault turns that into false, so the
        // retriever is enabled only when the setting is true.
        bool? useLocalRules = localAppSettings.Get<bool?>(
            AppSettingKeys.UseLocalApplicationRules);

        _jumpListRecentFileRetriever.SetIsEnabled(
            useLocalRules.GetValueOrDefault());
    }

    private void CopyOrMoveTemporaryPath(string temporary, string localRulesPath)
    {
        try
        {
            if (!File.Exists(temporary))
            {
                // do nothing
                return;
            }

            // A temporary file that holds only the placeholder carries no rules, so it is deleted
            // rather than moved.
            if (File.ReadAllText(temporary) == Resource.TemporaryContent)
            {
                File.Delete(temporary);
                return;
            }

            if (!File.Exists(localRulesPath))
            {
                // create paths
                EnsurePathExists(localRulesPath);

                // move it do plugin data folder
                File.Move(temporary, localRulesPath);
                return;
            }

            // An existing local file is replaced only when it holds the placeholder, so real local
            // rules are kept and the temporary file is left where it is.
            if (File.ReadAllText(localRulesPath) == Resource.TemporaryContent)
            {
                File.Delete(localRulesPath);

                // move it do plugin data folder
                File.Move(temporary, localRulesPath);
            }
        }
        catch (Exception e)
        {
            // Any IO failure is logged and swallowed so that plugin construction still finishes.
            ApplicationLog.WriteError(e);
        }
    }

    private void TouchFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // do nothing
                return;
            }

            EnsurePathExists(path);
            // The placeholder marks the file as existing but empty, which CopyOrMoveTemporaryPath
            // later treats as safe to overwrite.
            File.WriteAllText(path, Resource.TemporaryContent);
            ApplicationLog.WriteInfo("Touching file {0}", path);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void EnsurePathExists(string localRulesPath)
    {
        string? dir = Path.GetDirectoryName(localRulesPath);
        // GetDirectoryName returns null for a root path, and in that case no directory is created.
        if (dir != null && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops settings callbacks from reaching the retrievers while they are
        // being torn down.
        _subscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}

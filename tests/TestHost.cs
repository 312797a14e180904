/*
 * Gives each test its own temporary data folder, an optional settings.json, and a plug-in host
 * created on first use over the assembly that holds the calendar plug-ins. Dispose disposes the
 * host and then deletes the folder with all its contents. The assembly attribute stops tests from
 * running in parallel, because they change process-wide state such as environment variables.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using HostStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A host data folder of its own, its settings, and the plug-ins loaded by the host stand-in.</summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Each instance gets a new, unique folder whose name starts with "host-".
    /// </summary>
    public readonly string DataDir = Directory.CreateTempSubdirectory("host-").FullName;
    private PluginHost host;

    public TestHost(object settings = null)
    {
        // Settings are written at construction, before the host exists.
        if (settings != null)
            WriteSettings(settings);
    }

    /// <summary>
    /// Created on first access, so a test that never uses Host builds none and Dispose skips it.
    /// </summary>
    public PluginHost Host => host ??= new PluginHost(DataDir, typeof(ExchangeCalendarPlugin).Assembly);

    public string PluginDir(string part) => Path.Combine(DataDir, "Plugins", part);

    public void WriteSettings(object settings) =>
        File.WriteAllText(Path.Combine(DataDir, "settings.json"), JsonSerializer.Serialize(settings));

    public string WriteFile(string name, string text)
    {
        var path = Path.Combine(DataDir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused loopback port, which is read back and
        // then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // The host is disposed before its folder is removed.
        host?.Dispose();
        Directory.Delete(DataDir, true);
    }
}

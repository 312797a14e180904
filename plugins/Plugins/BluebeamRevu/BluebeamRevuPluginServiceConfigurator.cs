/*
 * Registers BluebeamRevuRetriever as the single shared IDocumentRetreiver, so its per-version
 * caches persist across every lookup made through the container.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.BluebeamRevu;

namespace Plugins.BluebeamRevu;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
	}
}

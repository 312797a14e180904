/*
 * Registers the Microsoft Project retriever as the single shared implementation of the document
 * retriever interface in the dependency-injection container.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.MsProject
{
	public class MsProjectPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, MsProjectRetriever>();
		}
	}
}

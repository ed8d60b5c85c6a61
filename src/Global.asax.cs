/*
 * Loads appsettings.json from the site root at start-up and installs a locator that hands that one
 * configuration object to any caller asking for an instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Practices.ServiceLocation;
using System;
using System.Web;

namespace GenerateAndDownload
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // AddJsonFile is not optional here, so a missing file makes Build throw and start-up
            // fail.
            IConfigurationRoot config = new ConfigurationBuilder()
                .SetBasePath(Server.MapPath("~"))
                .AddJsonFile("appsettings.json")
                .Build();
            var locator = new ConfigurationLocator(config);
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        /// <summary>
        /// Hands out the application's configuration to the handlers.
        /// </summary>
        private class ConfigurationLocator : IServiceLocator
        {
            private readonly IConfigurationRoot config;

            public ConfigurationLocator(IConfigurationRoot config)
            {
                this.config = config;
            }

            public TService GetInstance<TService>()
            {
                // Returns the configuration whatever TService is; a type that IConfigurationRoot
                // does not implement throws InvalidCastException.
                return (TService)config;
            }
        }
    }
}

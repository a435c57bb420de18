/*
 * Read access to the services configuration: typed values by key, with or without a default.
 */
namespace Unity.Licensing.Client.Configuration
{
    public interface IServicesConfiguration
    {
        bool TryGetConfiguration<T>(string key, out T value);
        T GetConfigurationOrDefault<T>(string key, T defaultValue);
    }

    public static class Constants
    {
        /// <summary>
        /// The log4net repository of this assembly, where LogManager.GetLogger(type) loggers live;
        /// reading it creates the repository.
        /// </summary>
        public static readonly string LoggingRepository = log4net.LogManager.GetRepository(typeof(Constants).Assembly).Name;
    }
}

using System.Configuration;

namespace ActiveReports.Server.Configuration
{
    /// <summary>The server's settings by name.</summary>
    public interface IConfiguration
    {
        /// <summary>Null when the setting is not given.</summary>
        string GetValue(string key);
    }

    /// <summary>Settings from the appSettings of the program's configuration file.</summary>
    public sealed class AppSettingsConfiguration : IConfiguration
    {
        public string GetValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}

namespace ActiveReports.Server.Auditing
{
    public enum AuditActionType
    {
        None,
        Render,
        Export,
    }
}

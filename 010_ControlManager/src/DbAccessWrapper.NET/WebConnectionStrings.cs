/*
 * Looks up connection strings by key in a settings collection that subclasses can replace through
 * the virtual ConnectionStrings property. It also encrypts, decrypts and reads sections of a web
 * configuration at a given path. All four GetConnectionString overloads end in the
 * key-and-provider one, using the stored key when none is passed.
 */
using System.Configuration;
using System.Web.Configuration;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.Web
{
    /// <summary>
    /// The connectionStrings of the running program's configuration: Web.Config in the web console,
    /// the exe's .config in a tool.
    /// </summary>
    public class WebConnectionStrings : IConnectionString
    {
        private string m_connStrKey;

        public WebConnectionStrings(string connStrKey)
        {
            m_connStrKey = connStrKey;
        }

        public string ConnStrKey
        {
            get { return m_connStrKey; }
            set { m_connStrKey = value; }
        }

        /// <summary>
        /// SystemConnectionStrings overrides this to read a mapped Web.Config file instead of the
        /// running program's own configuration.
        /// </summary>
        protected virtual ConnectionStringSettingsCollection ConnectionStrings
        {
            get { return ConfigurationManager.ConnectionStrings; }
        }

        public string GetConnectionString()
        {
            return GetConnectionString(m_connStrKey);
        }

        public string GetConnectionString(string connStrKey)
        {
            string providerName;
            return GetConnectionString(connStrKey, out providerName);
        }

        public string GetConnectionString(out string providerName)
        {
            return GetConnectionString(m_connStrKey, out providerName);
        }

        public string GetConnectionString(string connStrKey, out string providerName)
        {
            ConnectionStringSettings settings = ConnectionStrings[connStrKey];
            // A missing key becomes an exception rather than a null, so a missing entry never
            // reaches a caller as a null connection string.
            if (settings == null)
            {
                throw new ConfigurationErrorsException("No connection string named '" + connStrKey + "' in the configuration.");
            }
            providerName = settings.ProviderName;
            return settings.ConnectionString;
        }

        public void EncryptConnectionStringsSection(string path)
        {
            System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration(path);
            // ProtectSection encrypts the connectionStrings section with the Windows data
            // protection provider, and Save writes the change back to the configuration at path.
            config.ConnectionStrings.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
            config.Save();
        }

        public void DecryptConnectionStringsSection(string path)
        {
            System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration(path);
            config.ConnectionStrings.SectionInformation.UnprotectSection();
            config.Save();
        }

        public string GetSetting(string path, string name)
        {
            KeyValueConfigurationElement setting = WebConfigurationManager.OpenWebConfiguration(path).AppSettings.Settings[name];
            // A missing app setting yields null rather than an exception, unlike a missing
            // connection string.
            return setting == null ? null : setting.Value;
        }
    }
}

using System;

using System.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.Configuration
{
    /// <summary>
    /// Provide a single entry of the ConnectionStrings
    /// </summary>
    public interface IConnectionString
    {
        /// <summary>
        /// Sql Server Connection String Key
        /// </summary>
        string ConnStrKey
        {
            // The interface requires a setter as well as a getter, so every implementation must
            // let callers replace the key.
            get;
            set;
        }

        /// <summary>
        /// Get the SQL Server Connection String in web.config use defaul ConnectionString Key.
        /// </summary>
        /// <returns>SQL Server ConnectionString</returns>
        string GetConnectionString();
        
        /// <summary>
        /// Get the SQL ServerConnection String in web.config by specified connStrKey.
        /// </summary>
        /// <param name="connStrKey">ConnectionStirng Key</param>
        /// <returns>SQL Server Connection String</returns>
        string GetConnectionString(string connStrKey);

        /// <summary>
        /// Get the SQL Server Connection String in web.config use defaul ConnectionString Key.
        /// </summary>
        /// <param name="providerName">ConnectionString provider name</param>
        /// <returns>SQL Server Connection String</returns>
        string GetConnectionString(out string providerName);

        /// <summary>
        /// Get the SQL Server Connection String in web.config by specified connStrKey.
        /// </summary>
        /// <param name="connStrKey">ConnectionStirng Key</param>
        /// <param name="providerName">ConnectionString provider name</param>
        /// <returns>SQL Server Connection String</returns>
        string GetConnectionString(string connStrKey, out string providerName);

        /// <summary>
        /// Encrypt the ConnectionStrings section of the configuration file contained by the path.
        /// </summary>
        /// <param name="path">The application virtual path</param>
        void EncryptConnectionStringsSection(string path);

        /// <summary>
        /// Decrypt the ConnectionStrings section of the configuration file contained by the path.
        /// </summary>
        /// <param name="path">The application virtual path</param>
        void DecryptConnectionStringsSection(string path);

        /// <summary>
        /// Takes an application path first, in the same way as EncryptConnectionStringsSection and
        /// DecryptConnectionStringsSection. The name selects one setting.
        /// </summary>
        string GetSetting(string path, string name);
    }
}

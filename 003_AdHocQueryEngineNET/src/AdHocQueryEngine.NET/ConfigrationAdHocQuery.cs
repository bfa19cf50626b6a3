using System;
using System.IO;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>Where the engine finds its metadata when no paths are given: App_Data of the application.</summary>
    public static class ConfigrationAdHocQuery
    {
        /// <summary>The XSD mapping schema of the views (sql:relation, sql:field).</summary>
        public static string CIConfigurationPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "AdHocQueryXSD.xsd"); }
        }

        /// <summary>The UI metadata of the views, fields and operators.</summary>
        public static string UIMetaQueryPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "UIMeta.xml"); }
        }
    }
}

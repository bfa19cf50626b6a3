/*
 * Reads the list of supported products from the widget framework's SQLite database under the
 * install directory and attaches a localized name to each. GetAllProducts is the entry point,
 * because it loads the translations into the widget manager before any name is looked up.
 */
using System.Data;
using Mono.Data.Sqlite;
using Microsoft.Win32;

namespace PolicyMigrator
{
    public class SQLiteDataCollector
    {
        private WidgetConfigManager m_widgetMgr;

        public SQLiteDataCollector(WidgetConfigManager widgetMgr)
        {
            m_widgetMgr = widgetMgr;
        }

        public struct Prodcut
        {
            public string type;
            public string name;
        }

        /* This will get all products from the Widget Framework database */
        public Prodcut[] GetAllProducts()
        {
            m_widgetMgr.Initialize();
            return GetAllProductsFromDatabase();
        }

        private Prodcut[] GetAllProductsFromDatabase()
        {
            string dbPath = "Data Source=" + GetWFDatabasePath();
            Logger.Instance.Debug("The connection string for sqlite database: " + dbPath);

            using (SqliteConnection sqliteConn = new SqliteConnection(dbPath))
            {
                sqliteConn.Open();

                string sqlCmd = @"SELECT category_product_id FROM WIDGET_COMPONENT_CATEGORY";

                using (SqliteDataAdapter sqliteDataAdp = new SqliteDataAdapter(sqlCmd, sqliteConn))
                {
                    DataTable dataTable = new DataTable();
                    sqliteDataAdp.Fill(dataTable);

                    // An empty category table yields an empty array, not null.
                    Prodcut[] products = new Prodcut[dataTable.Rows.Count];

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        string type = dataTable.Rows[i]["category_product_id"].ToString();
                        products[i].type = type;
                        // The type is the category_product_id value as text. The name comes from
                        // the translations loaded by Initialize, or is empty when none matches.
                        products[i].name = m_widgetMgr.GetTranslatedProductName(type);
                    }

                    return products;
                }
            }
        }

        private string GetWFDatabasePath()
        {
            return Global.GetCalledorHomeDirectory() + "/WebUI/WebApp/widget/repository/db/sqlite/tmwf.db";
        }
    }
}

/*
 * Maps one XML configuration element to a command by its local name: AddField, BulkInsert or
 * ForEach, where only the latter two receive the table factory. Any other name throws
 * NotSupportedException with the element's XML, and a null navigator throws ArgumentNullException.
 */
using System;
using AlmeZo.CALLEDOR.LogProcessor.InsertAction;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class CommanderFactory
    {
        public static ICommand CreateCommand(XPathNavigator xpn, IDataTableFactory tableFactory)
        {
            if (xpn == null)
            {
                throw new ArgumentNullException();
            }
            switch (xpn.LocalName)
            {
                case "AddField":
                    return AddFieldFactory.GetSpecialValue(xpn);
                case "BulkInsert":
                    return BulkInsertFactory.GetBulkInsert(xpn,tableFactory);
                case "ForEach":
                    return ForEachFactory.GetForEachCommand(xpn, tableFactory);
            }
            throw new NotSupportedException("Unsupported xmlElement: " + xpn.OuterXml);
        }
    }
}

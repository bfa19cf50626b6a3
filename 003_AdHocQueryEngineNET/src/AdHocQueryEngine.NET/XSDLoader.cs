/*
 * Looks up physical table names, column names and field types in a mapping XSD by running XPath
 * queries on a document loaded once. LoadXml hands out one shared instance per process, created on
 * the first call under a lock. Each lookup fills the XPath template with element or attribute
 * names and reads an attribute of the matched node in the given namespace.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery {
	public sealed class XSDLoader {

		private static string sDefaultXsdFilePath="AdHocQueryXSD.xsd";
		private static object oLockMe=new object();

		public static XSDLoader LoadXml() {
			return ( XSDLoader.LoadXml(XSDLoader.sDefaultXsdFilePath) );
		}

		private static XSDLoader xsdLoader=null;

		/// <summary>
		/// Double-checked lock: only the first call creates the instance, so a different filePath
		/// on a later call is ignored and the first file's loader is returned.
		/// </summary>
		public static XSDLoader LoadXml(string filePath) {
			if (xsdLoader == null) {
				lock(oLockMe) {
					if (xsdLoader == null)
						xsdLoader = new XSDLoader(filePath);
				}
			}
			return ( xsdLoader );
		}

		private XPathDocument xPathDoc;
		private XPathNavigator xNavigator;
		private XmlNamespaceManager xNSManager;

		private string XPATH_SELECT_ELEMENT_BY_NAME = "//xs:?tag[@name='?value']";

		private string sqlNameSpaceURI = "urn:schemas-microsoft-com:mapping-schema";
		private string xsNameSpaceURI = "http://www.w3.org/2001/XMLSchema";

		private string sqlPrefix = "sql";// prefix should be the same as the xdr:Schema's prefix in the associated XSD file.
		private string xsPrefix = "xs";// prefix should be the same as (for) the xs:Schema's prefix in the associated XSD file.

		public XSDLoader(string filePath) {
			Trace.WriteLine("XSDLoader Constructor");
			
			// An empty path falls back to the default file name.
			if (filePath == string.Empty) {
				filePath = XSDLoader.sDefaultXsdFilePath;
			}
			xPathDoc = new XPathDocument( filePath );
			xNavigator = xPathDoc.CreateNavigator();

			xNSManager = new XmlNamespaceManager ( xNavigator.NameTable );
			xNSManager.AddNamespace( xsPrefix, xsNameSpaceURI );
			xNSManager.AddNamespace( sqlPrefix, sqlNameSpaceURI );
		}

		~XSDLoader() {
		}

		public string GetViewPhysicalName(string view) {
			return(getAttributeFromView(view, "relation", xNSManager.LookupNamespace(sqlPrefix)));
		}

		private string getAttributeFromView(string view, string attribute, string ns) {
			string result = "";

			string sViewMeta = this.XPATH_SELECT_ELEMENT_BY_NAME.Replace("?tag","element");
			sViewMeta = sViewMeta.Replace("?value", view);

			try {
				XPathNavigator elementNode = xNavigator.SelectSingleNode( sViewMeta, xNSManager);
				if (elementNode != null && elementNode.Name == "xs:element") {
					result = elementNode.GetAttribute(attribute, ns);
				}
			} catch (ArgumentException e) {
				Console.WriteLine(e.Message);
			} catch (XPathException e) {
				Console.WriteLine(e.Message);
			}
			return result;
		}

		public string GetFieldPhysicalName(string view, string field) {
			return(getAttributeFromField(view, field, "field", xNSManager.LookupNamespace(sqlPrefix)));
		}

		public string GetFieldType(string view, string field) {
			// DefaultNamespace is empty on this manager, so this reads the unprefixed type
			// attribute.
			return(getAttributeFromField(view, field, "type", xNSManager.DefaultNamespace));
		}

		private string getAttributeFromField(string view, string field, string attribute, string ns) {

			string result = "";

			String sElementExpred = "";
			String sAttributeXpred = "";
			String sXpred = "";

			sElementExpred = this.XPATH_SELECT_ELEMENT_BY_NAME.Replace("?tag","element");
			sElementExpred = sElementExpred.Replace("?value", view);

			sAttributeXpred = this.XPATH_SELECT_ELEMENT_BY_NAME.Replace("?tag","attribute");
			sAttributeXpred = sAttributeXpred.Replace("?value", field);

			// Joins the two paths into //xs:element[@name='V']//xs:attribute[@name='F'], so the
			// first matching attribute at any depth under the view's element is used.
			sXpred = sElementExpred + sAttributeXpred;

			try {
				XPathNavigator attrNode = xNavigator.SelectSingleNode( sXpred, xNSManager);
				if (attrNode != null && attrNode.Name == "xs:attribute") {
					result = attrNode.GetAttribute(attribute, ns);
				}
			} catch (ArgumentException e) {
				Console.WriteLine(e.Message);
			} catch (XPathException e) {
				Console.WriteLine(e.Message);
			}
			// When nothing is found, the field name itself is returned, both for physical-name and
			// for type lookups.
			if (result=="")
				return field;
			return result;
		}
	}
}

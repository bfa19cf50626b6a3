/*
 * Reads name and path pairs from an init XML file: ReportInitWrapper opens the file once, and
 * GetItemByID looks up a P element by its Name attribute and splits its Value into a
 * ReportItemPair.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
  using System;
  using System.IO;
  using AlmeZo.CALLEDOR.Utilities.XmlUtility;

  public class ReportItemPair
  {
    private string m_name;
    private string m_path;
    public ReportItemPair()
    {
    }

    public ReportItemPair(string name, string path)
    {
      m_name = name;
      m_path = path;
    }

    public string Name
    {
      get
      {
        return m_name;
      }
      set
      {
        m_name = value;
      }
    }

    public string Path
    {
      get
      {
        return m_path;
      }
      set
      {
        m_path = value;
      }
    }
  }

  public class ReportInitWrapper
  {
    private XmlQuery m_xmlQuery;

    public ReportInitWrapper(string filefullpath)
    {
      if (File.Exists(filefullpath))
      {
        m_xmlQuery = new XmlQuery(filefullpath);
      }
      else
      {
        // The wrapper cannot exist without the file; a missing path throws instead of leaving the
        // query unset.
        throw new TemplateProfileQueryException("Cannot find the ReportInitFile.xml at <" + filefullpath + ">");
      }
    }

    public ReportItemPair GetItemByID(string id)
    {
      string myvalue = string.Empty;
      string xpathformat = string.Format("Document/MSG/Group/P[@Name='{0}']", id);
      XmlQuery.EvalString myeval = delegate(string value)
      {
        myvalue = value;
      };

      m_xmlQuery.Select(m_xmlQuery.Select(xpathformat), "@Value", myeval);
      // The delegate keeps the last value it receives. A Value of "Sales;Reports/Sales.xml" gives
      // Name "Sales" and Path "Reports/Sales.xml"; with no match or no semicolon, index 1 throws
      // IndexOutOfRangeException.
      string[] datavalue = myvalue.Split(new char[1] { ';' });

      return new ReportItemPair() { Name = datavalue[0], Path = datavalue[1] };
    }
  }
}

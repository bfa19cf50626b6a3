namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Text;

  /// <summary>
  /// Template class
  /// </summary>
  public class Template
  {
    /// <summary>
    /// initialization
    /// </summary>
    private void InitObject()
    {
      m_Items = new List<ContentUnit>();
      m_layout = new TemplateLayout();
    }

    /// <summary>
    /// constructor
    /// </summary>
    public Template()
    {
      InitObject();
    }

    /// <summary>
    /// get and set template title
    /// </summary>
    public string Title
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_Title);
      }
      set
      {
        m_Title = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get and set tempalte description
    /// </summary>
    public string Description
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_Desc);
      }
      set
      {
        m_Desc = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get Type
    /// </summary>
    public TemplateType MyType
    {
      get
      {
        // An empty path counts as Custom. Otherwise the template is BuiltIn only when the path
        // contains the text "BuiltIn" anywhere, matched case-sensitively.
        if (m_Path == string.Empty)
        {
          return TemplateType.Custom;
        }
        if (m_Path.Contains(TemplateType.BuiltIn.ToString()))
        {
          return TemplateType.BuiltIn;
        }
        else
          return TemplateType.Custom;
      }
    }

    /// <summary>
    /// set and get template location
    /// </summary>
    public string FileLocation
    {
      get
      {
        return m_Path;
      }
      set
      {
        m_Path = value;
      }
    }

    /// <summary>
    /// set and get creator
    /// </summary>
    public string Creator
    {
      get
      {
        return m_Creator;
      }
      set
      {
        m_Creator = value;
      }
    }

    /// <summary>
    /// set and get Modified User
    /// </summary>
    public string Modifier
    {
      get
      {
        return m_ModifiedUser;
      }
      set
      {
        m_ModifiedUser = value;
      }
    }

    /// <summary>
    /// the function is to add a content unit information
    /// </summary>
    /// <param name="item">the content unit should be added</param>
    public void AddUnit(ContentUnit item)
    {
      m_Items.Add(item);
    }

    /// <summary>
    /// Get the element list of the current template
    /// </summary>
    public List<ContentUnit> ElementList
    {
      get
      {
        return m_Items;
      }
      set
      {
        m_Items = value;
      }
    }

    /// <summary>
    /// remove the unit which has been deleted
    /// </summary>
    /// <param name="priority">the id of the content unit which has been deleted</param>
    public void RemoveUnit(int priority)
    {
      // Only the first unit with that priority is removed, and the layout is not changed here.
      for (int i = 0; i < m_Items.Count; ++i)
      {
        if (m_Items[i].Priority == priority)
        {
          m_Items.RemoveAt(i);
          return;
        }
      }
    }

    /// <summary>
    /// get the max id in the contentitem collection
    /// </summary>
    public int MaxPriority
    {
      get
      {
        // Because the search starts at 0, an empty template, or one with only non-positive
        // priorities, reports 0.
        int max = 0;
        for (int i = 0; i < m_Items.Count; ++i)
        {
          if (m_Items[i].Priority > max)
          {
            max = m_Items[i].Priority;
          }
        }
        return max;
      }
    }

    /// <summary>
    /// set and get TemplateLayout
    /// </summary>
    public TemplateLayout Layout
    {
      get
      {
        return m_layout;
      }
      set
      {
        m_layout = value;
      }
    }

    /// <summary>
    /// output Template xml doucument
    /// </summary>
    public string XmlDoc
    {
      // Reading this renumbers the unit priorities and the matching layout entries, so it changes
      // the template.
      get
      {
        return OutputXML();
      }
    }

    /// <summary>
    /// get the unit count in template
    /// </summary>
    public int UnitCount
    {
      get
      {
        return m_Items.Count;
      }
    }
    
    //output Template xml doucument
    private string OutputXML()
    {
      StringBuilder strBuilder = new StringBuilder();
      strBuilder.Append("<Template>");
      strBuilder.Append("<TemplateName>" + m_Title + "</TemplateName>");
      strBuilder.Append("<Description>" + m_Desc + "</Description>");
      strBuilder.Append("<Contents>");

      // Units are renumbered 1..n in list order before they are written; priorities 4 and 7 become
      // 1 and 2.
      for (int i = 0; i < m_Items.Count; ++i)
      {
        int newid = i + 1;
        // This must run before the unit's Priority changes, because the layout entry is found by
        // the old value.
        ResetLayoutItemPriority(m_Items[i].Priority, newid);
        m_Items[i].Priority = newid;
        strBuilder.Append(m_Items[i].OuterXml);
      }
      strBuilder.Append("</Contents>");
      strBuilder.Append(m_layout.GenerateTemplateLayoutDoc());
      strBuilder.Append("</Template>");
      return strBuilder.ToString();
    }

    /// <summary>
    /// Only the first layout entry holding the old priority is updated, and the search stops there.
    /// </summary>
    private void ResetLayoutItemPriority(int original, int newpriority)
    {
      for (int i = 0; i < m_layout.TotalTableCount; ++i)
      {
        for (int j = 0; j < m_layout.GetTable(i).TotalRowCount; ++j)
        {
          TemplateLayout_Row temprow = m_layout.GetTable(i).GetRow(j);
          for (int k = 0; k < temprow.TotalColumnCount; ++k)
          {
            for (int l = 0; l < temprow.GetColumn(k).TotalUnitCount; ++l)
            {
              if (temprow.GetColumn(k).GetContentItem(l).Priority == original)
              {
                temprow.GetColumn(k).GetContentItem(l).Priority = newpriority;
                return;
              }
            }

          }
        }
      }
    }
    /// <summary>
    /// set unit
    /// </summary>
    /// <param name="priority">priority id</param>
    /// <param name="unit">content unit</param>
    public void SetUnitAt(int priority, ContentUnit unit)
    {
      // The replacement keeps its own Priority. Nothing happens if no unit has the given priority.
      for (int i = 0; i < m_Items.Count; ++i)
      {
        if (m_Items[i].Priority == priority)
        {
          m_Items[i] = unit;
          return;
        }
      }
    }

    /// <summary>
    /// get unit
    /// </summary>
    /// <param name="priority">priority id</param>
    /// <returns>content unit</returns>
    public ContentUnit GetUnitAt(int priority)
    {
      for (int i = 0; i < m_Items.Count; ++i)
      {
        if (m_Items[i].Priority == priority)
        {
          return m_Items[i];
        }
      }
      // A missing priority yields a new blank unit (priority 0, type Unknown), which is not added
      // to the list.
      return new ContentUnit();
    }

    /// <summary>
    /// swap the two mentioned units, which means the last one replacing the first one
    /// </summary>
    /// <param name="priority1">the first unit need to be swapped</param>
    /// <param name="priority2">the second unit need to be swapped</param>
    public void Swap(int priority1, int priority2)
    {
      // If either priority is missing, nothing changes. The units trade both list positions and
      // priorities, so each index keeps its priority number. The layout is not touched, so its
      // references now point at the other unit.
      int index1 = m_Items.FindIndex(delegate(ContentUnit u) { return u.Priority == priority1; });
      int index2 = m_Items.FindIndex(delegate(ContentUnit u) { return u.Priority == priority2; });
      if (index1 < 0 || index2 < 0)
      {
        return;
      }
      ContentUnit temp = m_Items[index1];
      ContentUnit temp2 = m_Items[index2];
      int tempprioriy = temp.Priority;
      temp.Priority = temp2.Priority;
      temp2.Priority = tempprioriy;
      m_Items[index1] = temp2;
      m_Items[index2] = temp;
    }

    /// <summary>
    /// Reset the priority of the units in the order of the layout tables
    /// </summary>
    public void ResetUnitPriority()
    {
      List<ContentUnit> tempunits = new List<ContentUnit>();
      int percentage = 1;
      // Rebuilds the list in layout table order. Units that no table references are dropped, and a
      // layout id with no matching unit adds a blank one.
      foreach (TemplateLayout_Table templayout in m_layout.GetAllTables())
      {
        ArrayList contentitems = templayout.GetAllContentUnitPriorityIDs();

        for (int i = 0; i < contentitems.Count; ++i)
        {
          ContentUnit temp = GetUnitAt((int)contentitems[i]);
          tempunits.Add(temp);
        }

        // This is called after the lookups above, because they rely on the old ids. The counter is
        // shared by ref across all tables.
        templayout.ResetPriorityIDs(ref percentage);
      }

      m_Items = tempunits;

      // The list is then numbered 1..n in layout order.
      for (int i = 0; i < m_Items.Count; ++i)
      {
        m_Items[i].Priority = i + 1;
      }
    }

    /// <summary>
    /// remove all units
    /// </summary>
    public void RemoveAll()
    {
      m_Items.Clear();
    }
    #region data
    private string m_Title = string.Empty;
    private string m_Desc = string.Empty;
    private List<ContentUnit> m_Items;
    private TemplateLayout m_layout;
    private string m_Path = string.Empty;
    private string m_Creator = string.Empty;
    private string m_ModifiedUser = string.Empty;
    #endregion data

  }
}

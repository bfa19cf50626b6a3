/*
 * Copies one row of a report query result from a SqlDataReader into a ReportProfile, with one
 * mapping for one-time reports and one for scheduled reports. Both mappings read columns by fixed
 * position and skip NULL columns. Binary columns are decoded as text. The semicolon-separated
 * mailing list is split into group and user lists by AnalysisMaillist. Each mapping closes the
 * reader when it finishes, including when it throws.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class ProfileTableWrapper
    {
        #region Constructor


        public ProfileTableWrapper() 
        {
        } 

        /// <summary>
        /// Maps the current row of a one-time report query. The reader must already be on a row:
        /// HasRows is checked here, but Read is never called. Columns 0 to 17 are read by position,
        /// so the query's column order must match this layout exactly. Because the reader is closed
        /// in the finally block, the caller cannot read further rows after this call.
        /// </summary>
        public void GetReportOnetimeProfile(ref ReportProfile report, 
                                            SqlDataReader reader) 
        {
            try
            {
                if (reader.HasRows)
                {
                    report.ID = reader.GetString(0);
                    report.Name = reader.GetString(1).Trim();
                    
                    // DBNull.ToString() returns an empty string, so this test skips NULL columns
                    // and leaves Description at its previous value. Columns 5, 6, 7, 12 and 17 use
                    // the same guard.
                    if (reader[2].ToString() != "")
                    {
                        report.Description = reader.GetString(2).Trim();
                    }
                    
                    report.Version = (TemplateVersion)reader.GetInt32(3);

                    // Column 4 changes meaning with the version. For CM30 it holds the template
                    // name as UTF-8 bytes, and Templates is forced to "0". For any other version
                    // it is an integer, which is copied into Templates as text.
                    if (report.Version == TemplateVersion.CM30)
                    {
                        if (reader[4].ToString() != string.Empty)
                        {
                            byte[] _templateName = reader.GetSqlBytes(4).Buffer;

                            report.TemplateName = Encoding.UTF8.GetString(_templateName);
                        }
                        report.Templates = "0";
                    }
                    else
                    {
                        report.Templates = reader.GetInt32(4).ToString();
                    }

                    if (reader[5].ToString() != "")
                    {
                        report.CreatedTime = reader.GetDateTime(5);
                    }

                    if (reader[6].ToString() != "")
                    {
                        report.NextSubmitTime = reader.GetDateTime(6);
                    }

                    if (reader[7].ToString() != "")
                    {
                        // The target and mailing-list bytes are decoded as ASCII. The template
                        // name and template parameters are decoded as UTF-8.
                        byte[] _target = reader.GetSqlBytes(7).Buffer;

                        report.Target = Encoding.ASCII.GetString(_target);
                    }

                    report.Format = reader.GetInt32(8);                    

                    report.From = reader.GetDateTime(9);

                    report.To = reader.GetDateTime(10);

                    // Only the value 1 enables attachments; 0 or any other integer disables them.
                    if (reader.GetInt32(11) == 1)
                    {
                        report.EnableAttachment = true;
                    }
                    else
                    {
                        report.EnableAttachment = false;
                    }

                    string _mailinglist;

                    // When the mailing-list column is NULL, RecipientGroup and RecipientUser keep
                    // their previous values.
                    if (reader[12].ToString() != "")
                    {
                        byte[] _maillist = reader.GetSqlBytes(12).Buffer;

                        _mailinglist = Encoding.ASCII.GetString(_maillist);

                        string _groups = string.Empty;

                        string _users = string.Empty;

                        AnalysisMaillist(ref _mailinglist, ref _groups, ref _users);

                        report.RecipientGroup = _groups;

                        report.RecipientUser = _users;
                    }

                    report.Issuer = reader.GetString(13);

                    report.IPType = reader.GetInt32(14);

                    report.IPField1 = reader.GetString(15).Trim();

                    report.IPField2 = reader.GetString(16).Trim();

                    if (reader[17].ToString() != "")
                    {
                        byte[] _templateParam = reader.GetSqlBytes(17).Buffer;

                        report.TemplateParam = Encoding.UTF8.GetString(_templateParam);
                    }
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }            
            finally
            {
                if (!reader.IsClosed)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Maps a scheduled report row and shares columns 0 to 8 with the one-time mapping. Columns
        /// 9 to 11 are raw frequency integers. Column 12 is the calendar-day flag and column 13 the
        /// attachment flag. Column 14 is the mailing list, columns 15 to 18 are the issuer and IP
        /// fields, and column 19 holds the template parameters. The preconditions are the same: the
        /// reader must be on a row, and it is closed on exit.
        /// </summary>
        public void GetReportScheduleProfile(ref ReportProfile report,
                                             SqlDataReader reader)
        {
            try
            {
                if (reader.HasRows)
                {
                    report.ID = reader.GetString(0);
                    report.Name = reader.GetString(1).Trim();

                    if (reader[2].ToString() != "")
                    {
                        report.Description = reader.GetString(2).Trim();
                    }

                    report.Version = (TemplateVersion)reader.GetInt32(3);

                    if (report.Version == TemplateVersion.CM30)
                    {
                        if (reader[4].ToString() != string.Empty)
                        {
                            byte[] _templateName = reader.GetSqlBytes(4).Buffer;

                            report.TemplateName = Encoding.UTF8.GetString(_templateName);
                        }
                        report.Templates = "0";
                    }
                    else
                    {
                        report.Templates = reader.GetInt32(4).ToString();
                    }

                    if (reader[5].ToString() != "")
                    {
                        report.CreatedTime = reader.GetDateTime(5);
                    }

                    if (reader[6].ToString() != "")
                    {
                        report.NextSubmitTime = reader.GetDateTime(6);
                    }

                    if (reader[7].ToString() != "")
                    {
                        byte[] _target = reader.GetSqlBytes(7).Buffer;

                        report.Target = Encoding.ASCII.GetString(_target);
                    }

                    report.Format = reader.GetInt32(8);

                    report.Frequency = reader.GetInt32(9);

                    report.FrequencyEveryX = reader.GetInt32(10);

                    report.FrequencyOption = reader.GetInt32(11);


                    // Column 13 is read before column 12. Both are flags where only the value 1
                    // means true.
                    if (reader.GetInt32(13) == 1)
                    {
                        report.EnableAttachment = true;
                    }
                    else
                    {
                        report.EnableAttachment = false;
                    }

                    if (reader.GetInt32(12) == 1) { report.IsUseCalendarDay = true; }
                    else { report.IsUseCalendarDay = false; }

                    string _mailinglist;

                    if (reader[14].ToString() != "")
                    {
                        byte[] _maillist = reader.GetSqlBytes(14).Buffer;

                        _mailinglist = Encoding.ASCII.GetString(_maillist);

                        string _groups = string.Empty;

                        string _users = string.Empty;

                        AnalysisMaillist(ref _mailinglist, ref _groups, ref _users);

                        report.RecipientGroup = _groups;

                        report.RecipientUser = _users;
                    }

                    report.Issuer = reader.GetString(15);

                    report.IPType = reader.GetInt32(16);

                    // The IP fields are stored as read, without the Trim applied in the one-time
                    // mapping.
                    report.IPField1 = reader.GetString(17);

                    report.IPField2 = reader.GetString(18);

                    if (reader[19].ToString() != "")
                    {
                        byte[] _templateParam = reader.GetSqlBytes(19).Buffer;

                        report.TemplateParam = Encoding.UTF8.GetString(_templateParam);
                    }
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            { throw ex; }
            finally
            {
                if (!reader.IsClosed)
                {
                    reader.Close();
                }
            }            
        }

        /// <summary>
        /// Splits a semicolon-separated list into comma-separated groups and users, appending to
        /// the strings the caller passes in. Example: "(G)Sales;bob;(G)Ops;" gives groups
        /// "Sales,Ops" and users "bob". Empty entries, such as the one after the trailing
        /// semicolon, are skipped.
        /// </summary>
        private void AnalysisMaillist(ref string input, ref string groups, ref string users)
        {
            string[] _strArray = input.Split(new char[] { ';' });

            string _contact = "(G)";

            for (int _i = 0; _i < _strArray.Length; _i++ )
            {
                if (_strArray[_i] != string.Empty)
                {
                    // Any entry containing "(G)" counts as a group. Its first three characters are
                    // then dropped, which removes the marker when it leads the entry.
                    if (_strArray[_i].Contains(_contact))
                    {
                        groups = groups + _strArray[_i].Substring(_contact.Length) + ",";
                    }
                    else
                    {
                        users = users + _strArray[_i] + ",";
                    }
                }
            }

            // Removes the trailing comma left by the loop. With no entries of a kind, the result
            // stays empty.
            groups = groups.TrimEnd(new char[1] { ',' });

            users = users.TrimEnd(new char[1] { ',' });
        }

        #endregion Constructor
    }
}

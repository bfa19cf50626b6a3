/*
 * Turns integer codes stored for report instances and schedules into display text for report
 * tables, using TableResource labels. The two enums name the columns of the instance and schedule
 * views. Format handling depends on the version code: versions 0 and 1 use OldOutputFormat
 * numbering, and every other version uses OutputFormat numbering. Callers must therefore pass the
 * same version for a row to both GetOutputFormatKey and GetUIFormatString.
 */
using System;
using System.Web;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Column identifiers for the instance table, numbered by declaration order from InstID = 0 to
    /// Location = 12.
    /// </summary>
    [Serializable]
    public enum UIInstanceView
    {
        InstID,
        SubID,
        ReportName,
        Period,
        Format,
        Version,
        Type,
        Size,
        Status,
        SubmittedTime,
        CompletedTime,
        IsUseCalendarDay,
        Location
    }
    /// <summary>
    /// Column identifiers for the schedule table, from ReportID = 0 to CreatedDate = 8. Shared
    /// names such as Status are separate values from those in UIInstanceView.
    /// </summary>
    [Serializable]
    public enum UIScheduleView
    {
        ReportID,
        ReportName,
        Description,
        Frequency,
        LatestGeneratedTime,
        NextSubmitTime,
        Version,
        Status,
        CreatedDate
    }
    public class ReportTableUtility
    {
        public static string GetUIVersionString(int version)
        {
            string versionString = string.Empty;

            // Only codes 0 to 2 give a version literal; for example, 1 yields "3.0", and any other
            // value, negatives included, yields the Unknown label.
            switch (version)
            {
                case 0:
                    versionString = "2.5";
                    break;
                case 1:
                    versionString = "3.0";
                    break;
                case 2:
                    versionString = "5.0";
                    break;
                default:
                    versionString = TableResource.TableHeader_Unknown;
                    break;
            }

            return versionString;
        }

        public static string GetOutputFormatKey(int version, int format)
        {
            // Enum.GetName returns null when no member has the value, so an unmatched format gives
            // null, not an Unknown label.
            if (version == 1 || version == 0)
            {
                return Enum.GetName(typeof(OldOutputFormat), format);
            }
            else
            {
                return Enum.GetName(typeof(OutputFormat), format);
            }
        }
        public static string GetUIFormatString(int version, int format)
        {
            string formatString = string.Empty;

            if (version == 1 || version == 0)
            {
                // Old format codes are sparse: 31 shows Format1, which is also the label for new
                // code 0.
                switch (format)
                {
                    case 1:
                        formatString = TableResource.TableHeader_Format6;
                        break;

                    case 4:
                        formatString = TableResource.TableHeader_Format5;
                        break;

                    case 31:
                        formatString = TableResource.TableHeader_Format1;
                        break;

                    case 99:
                        formatString = TableResource.TableHeader_Format7;
                        break;

                    default:
                        formatString = TableResource.TableHeader_Unknown;
                        break;
                }
            }
            else
            {
                // Version 2 and any unrecognized version use codes 0 to 3; for example, version 5
                // with format 2 gives Format3.
                switch (format)
                {
                    case 0:
                        formatString = TableResource.TableHeader_Format1;
                        break;

                    case 1:
                        formatString = TableResource.TableHeader_Format2;
                        break;

                    case 2:
                        formatString = TableResource.TableHeader_Format3;
                        break;

                    case 3:
                        formatString = TableResource.TableHeader_Format4;
                        break;

                    default:
                        formatString = TableResource.TableHeader_Unknown;
                        break;
                }
            }

            return formatString;
        }

        public static string GetUIStatusString(int status)
        {
            string UIStatus = string.Empty;

            // Only the five listed codes get a status label; every other value, 0 included, shows
            // NA.
            switch (status)
            {
                case 410:
                    UIStatus = TableResource.TableHeader_Submitted;
                    break;

                case 420:
                    UIStatus = TableResource.TableHeader_Accepted;
                    break;

                case 430:
                    UIStatus = TableResource.TableHeader_Inprogress;
                    break;

                case 110:
                    UIStatus = TableResource.TableHeader_View;
                    break;

                case 990:
                    UIStatus = TableResource.TableHeader_Unsuccess;
                    break;

                default:
                    UIStatus = TableResource.TableHeader_NA;
                    break;
            }

            return UIStatus;
        }
    }
}

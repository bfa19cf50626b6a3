/*
 * Defines shared reporting constants and lookup tables in one static class. Six properties build
 * dictionaries that turn source keys such as "VLF_CleanSuccess" or "PFW_Dropped" into the "ID_..."
 * strings held in the XCH_ID_* fields. A seventh property maps time-range names to "ID_..."
 * strings through a Hashtable. The XCH_ID_* fields are plain mutable statics, so each getter reads
 * their current values at the moment it runs, and nothing is cached: every property access builds
 * a new collection. The integer groups at the end give scan-action result codes, laid out as a
 * success band and a failure band derived from two base values, and blocking-type codes with fixed
 * numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;


namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    /// <summary>
    /// GLOBAL VARIABLES
    /// </summary>
    public static class GlobalVariables
    {
        #region Properties
        //
        // VS VIRUS ACTION TYPE ID MAPPING
        //
        public static Dictionary<string, string> AntiVirusActionTypeIDMapping
        {
            // Builds a fresh nine-entry Dictionary on every read. A caller may add to or remove
            // from the result without changing what other callers get. Repeated reads inside a
            // loop allocate each time, so keep a local reference when looking up many keys.
            get
            {
                // Dictionary.Add throws ArgumentException on a duplicate key, so a repeated key in
                // any of these tables would make every read of that property throw; keys within
                // one table must stay distinct. Lookups use the default case-sensitive string
                // comparer, and the indexer throws KeyNotFoundException for an absent key, so use
                // TryGetValue when a key may be missing.
                Dictionary<string, string> retVal = new Dictionary<string, string>();
                retVal.Add("VLF_CleanSuccess", XCH_ID_CLEANED);
                retVal.Add("VLF_DenyAccessSuccess", XCH_ID_ACCESSDENY);
                // "VLF_DeleteSuccess", "VLF_Other" and "TVC_Total" are also keys in
                // ContentSecurityActionTypeIDMapping, where they give "ID_SECURITY_DELETED",
                // "ID_SECURITY_OTHER" and "ID_SECURITY_TOTAL". The same key yields a different ID
                // depending on which table the caller picks.
                retVal.Add("VLF_DeleteSuccess", XCH_ID_DELETED);
                retVal.Add("VLF_MoveSuccess", XCH_ID_MOVE);
                retVal.Add("VLF_BypassSuccess", XCH_ID_PASS);
                retVal.Add("VLF_RenameSuccess", XCH_ID_RENAME);
                retVal.Add("VLF_TotalFail", XCH_ID_FAILED);
                retVal.Add("VLF_Other", XCH_ID_OTHER);
                retVal.Add("TVC_Total", XCH_ID_TOTAL);
                return retVal;
            }
        }
        //
        // SPYWARE ACTION TYPE ID MAPPING
        //
        public static Dictionary<string, string> SpywareActionTypeIDMapping
        {
            // Ten entries, all keyed with an "i" prefix, so no key here collides with the
            // antivirus table. "iTotal" does also appear in the web security table.
            get
            {
                Dictionary<string, string> retVal = new Dictionary<string, string>();
                // Besides CLEANED and TOTAL, only the combined-outcome spyware IDs are reachable
                // through this table. Single-action fields such as XCH_ID_SPYWARE_DELETED or
                // XCH_ID_SPYWARE_MOVE have no key here, so a lookup can never return them.
                retVal.Add("iSuccessful", XCH_ID_SPYWARE_SUCCESSFUL);
                retVal.Add("iCleaned", XCH_ID_SPYWARE_CLEANED);
                retVal.Add("iDeletedDroppedBlockedStripped", XCH_ID_SPYWARE_DELETED_DROPPED_BLOCKED_STRIPPED);
                retVal.Add("iQuarantinedArchivedUploaded", XCH_ID_SPYWARE_QUARANTINED_ARCHIVED_UPLOADED);
                retVal.Add("iPassedRenamedStamped", XCH_ID_SPYWARE_PASSED_RENAMED_STAMPED);
                // Lookups must use the key exactly as spelled here: "iNoRequireAction" maps to
                // "ID_SPYWARE_NO_REQUIRED_ACTION", and "iFutherActionRequired" on the next line
                // maps to "ID_SPYWARE_FURTHER_ACTION_REQUIRED".
                retVal.Add("iNoRequireAction", XCH_ID_SPYWARE_NO_REQUIRED_ACTION);
                retVal.Add("iFutherActionRequired", XCH_ID_SPYWARE_FURTHER_ACTION_REQUIRED);
                retVal.Add("iActionRequired", XCH_ID_SPYWARE_ACTION_REQUIRED);
                retVal.Add("iUnsuccessful", XCH_ID_SPYWARE_UNSUCCESSFUL);
                // "iTotal" is also a key in WebSecurityActionTypeIDMapping, where it yields
                // "ID_WEB_SECURITY_TOTAL" instead of "ID_SPYWARE_TOTAL".
                retVal.Add("iTotal", XCH_ID_SPYWARE_TOTAL);
                return retVal;
            }
        }
        //
        // CONTENT SECURITY ACTION TYPE ID MAPPING
        //
        public static Dictionary<string, string> ContentSecurityActionTypeIDMapping
        {
            // Eight entries mixing "VLF_", "SL_" and "TVC_" keys. Because three of them share
            // names with antivirus keys, this table must be chosen explicitly for content security
            // data.
            get
            {
                Dictionary<string, string> retVal = new Dictionary<string, string>();
                retVal.Add("VLF_DeleteSuccess", XCH_ID_SECURITY_DELETED);
                retVal.Add("VLF_AttachStripSuccess", XCH_ID_SECURITY_STRIPT);
                retVal.Add("SL_Forward", XCH_ID_SECURITY_FORWARD);
                retVal.Add("SL_Deliver", XCH_ID_SECURITY_DELIVER);
                retVal.Add("SL_Postpone", XCH_ID_SECURITY_POSTPONE);
                retVal.Add("SL_Quarantine", XCH_ID_SECURITY_QUARANTINE);
                retVal.Add("VLF_Other", XCH_ID_SECURITY_OTHER);
                retVal.Add("TVC_Total", XCH_ID_SECURITY_TOTAL);
                return retVal;
            }
        }
        //
        // WEB SECURITY ACTION TYPE ID MAPPING
        //
        public static Dictionary<string, string> WebSecurityActionTypeIDMapping
        {
            // The largest table, with 23 entries rebuilt on each read. Its keys share "i" names
            // with the spyware table only for "iTotal".
            get
            {
                Dictionary<string, string> retVal = new Dictionary<string, string>();
                retVal.Add("iFileBlocking", XCH_ID_WEB_SECURITY_FILEBLOCKING);
                retVal.Add("iFileName", XCH_ID_WEB_SECURITY_FILENAME);
                // Several keys from here on do not match the suffix of their ID. iTrueFileType
                // gives FILETYPE, iJAVAVBScript gives SCRIPT, iWebmailSite gives MAIL, iWebServer
                // gives SERVER, iURLPattern gives URL, and iUserDefined and iServerDefined give
                // USERDEFINE and SERVERDEFINE. When tracing an ID back to its source, search by
                // the key rather than by the ID name.
                retVal.Add("iTrueFileType", XCH_ID_WEB_SECURITY_FILETYPE);
                retVal.Add("iJAVAVBScript", XCH_ID_WEB_SECURITY_SCRIPT);
                retVal.Add("iMobileCode", XCH_ID_WEB_SECURITY_MOBILECODE);
                retVal.Add("iScanPolicy", XCH_ID_WEB_SECURITY_SCANPOLICY);
                retVal.Add("iURLBlocking", XCH_ID_WEB_SECURITY_URLBLOCKING);
                retVal.Add("iWebmailSite", XCH_ID_WEB_SECURITY_MAIL);
                retVal.Add("iWebServer", XCH_ID_WEB_SECURITY_SERVER);
                retVal.Add("iURLPattern", XCH_ID_WEB_SECURITY_URL);
                retVal.Add("iWebReputation", XCH_ID_WEB_SECURITY_WEBREPUTATION);
                retVal.Add("iURLFiltering", XCH_ID_WEB_SECURITY_URLFILTERING);
                retVal.Add("iUserDefined", XCH_ID_WEB_SECURITY_USERDEFINE);
                retVal.Add("iServerDefined", XCH_ID_WEB_SECURITY_SERVERDEFINE);
                retVal.Add("iWebPolicy", XCH_ID_WEB_SECURITY_WEBPOLICY);
                retVal.Add("iAntiSpyware", XCH_ID_WEB_SECURITY_ANTISPYWARE);
                retVal.Add("iAntiPharming", XCH_ID_WEB_SECURITY_ANTIPHARMING);
                retVal.Add("iAntiPhishing", XCH_ID_WEB_SECURITY_ANTIPHISHING);
                retVal.Add("iPhishSite", XCH_ID_WEB_SECURITY_PHISHSITE);
                retVal.Add("iPhishPattern", XCH_ID_WEB_SECURITY_PHISHPATTERN);
                retVal.Add("iClientPolicy", XCH_ID_WEB_SECURITY_CLIENTPOLICY);
                retVal.Add("iOther", XCH_ID_WEB_SECURITY_OTHER);
                retVal.Add("iTotal", XCH_ID_WEB_SECURITY_TOTAL);
                return retVal;
            }
        }
        //
        // PFW ACTION TYPE ID MAPPING
        //
        public static Dictionary<string, string> PFWActionTypeIDMapping
        {
            // Seven entries whose "PFW_" keys map to the ID of the same word. The "_LINK" IDs
            // declared further down are not in this table.
            get
            {
                Dictionary<string, string> retVal = new Dictionary<string, string>();
                retVal.Add("PFW_Accepted", XCH_ID_PFW_ACCEPTED);
                retVal.Add("PFW_Dropped", XCH_ID_PFW_DROPPED);
                retVal.Add("PFW_Rejected", XCH_ID_PFW_REJECTED);
                retVal.Add("PFW_Reset", XCH_ID_PFW_RESET);
                retVal.Add("PFW_Asked", XCH_ID_PFW_ASKED);
                retVal.Add("PFW_Unknown", XCH_ID_PFW_UNKNOWN);
                retVal.Add("PFW_Total", XCH_ID_PFW_TOTAL);
                return retVal;
            }
        }
        //
        // NETWORK VIRUS ACTION TYPE ID MAPPING
        //
        public static Dictionary<string, string> NetworkVirusActionTypeIDMapping
        {
            // Five entries keyed with "SA_", each mapping to the network virus ID of the same
            // word.
            get
            {
                Dictionary<string, string> retVal = new Dictionary<string, string>();
                retVal.Add("SA_Pass", XCH_ID_NETWORK_VIRUS_PASS);
                retVal.Add("SA_Drop", XCH_ID_NETWORK_VIRUS_DROP);
                retVal.Add("SA_Quarantine", XCH_ID_NETWORK_VIRUS_QUARANTINE);
                retVal.Add("SA_Other", XCH_ID_NETWORK_VIRUS_OTHER);
                retVal.Add("SA_Total", XCH_ID_NETWORK_VIRUS_TOTAL);
                return retVal;
            }
        }
        //
        // TIME RANGE ID MAPPING
        //
        public static Hashtable TimeRangeIDMapping
        {
            // This one is a Hashtable rather than a Dictionary. Its indexer returns null for a
            // missing key instead of throwing, and values come back as object, so callers must
            // cast them to string. Key matching is still case-sensitive.
            get
            {
                Hashtable retVal = new Hashtable();
                retVal.Add("OneDay", "ID_ONE_DAY");
                retVal.Add("OneWeek", "ID_ONE_WEEK");
                retVal.Add("TwoWeeks", "ID_TWO_WEEK");
                retVal.Add("OneMonth", "ID_ONE_MONTH");
                return retVal;
            }
        }
        #endregion
        #region Antivirus
        //
        // VIRUS INDICATOR
        //
        public static string XCH_ID_CLEANED = "ID_CLEANED";
        /// <summary>
        /// Each XCH_ID_* value in this and the following groups is its field name without the
        /// "XCH_" prefix; for example, XCH_ID_CLEANED holds "ID_CLEANED". The fields are public,
        /// static and not readonly, so assigning one at runtime changes what the mapping getters
        /// return from then on.
        /// </summary>
        public static string XCH_ID_ACCESSDENY = "ID_ACCESSDENY";
        public static string XCH_ID_DELETED = "ID_DELETED";
        public static string XCH_ID_MOVE = "ID_MOVE";
        public static string XCH_ID_PASS = "ID_PASS";
        public static string XCH_ID_RENAME = "ID_RENAME";
        public static string XCH_ID_FAILED = "ID_FAILED";
        public static string XCH_ID_OTHER = "ID_OTHER";
        public static string XCH_ID_TOTAL = "ID_TOTAL";
        #endregion Antivirus
        #region Antispyware
        //
        // SPYWARE INDICATOR
        //
        public static string XCH_ID_SPYWARE_CLEANED = "ID_SPYWARE_CLEANED";
        public static string XCH_ID_SPYWARE_DELETED = "ID_SPYWARE_DELETED";
        public static string XCH_ID_SPYWARE_MOVE = "ID_SPYWARE_MOVE";
        public static string XCH_ID_SPYWARE_PASS = "ID_SPYWARE_PASS";
        public static string XCH_ID_SPYWARE_RENAME = "ID_SPYWARE_RENAME";
        public static string XCH_ID_SPYWARE_FAILED = "ID_SPYWARE_FAILED";
        public static string XCH_ID_SPYWARE_OTHER = "ID_SPYWARE_OTHER";
        public static string XCH_ID_SPYWARE_TOTAL = "ID_SPYWARE_TOTAL";
        /// <summary>
        /// From here the spyware IDs name combined outcomes, and these are the ones
        /// SpywareActionTypeIDMapping reads.
        /// </summary>
        public static string XCH_ID_SPYWARE_SUCCESSFUL = "ID_SPYWARE_SUCCESSFUL";
        public static string XCH_ID_SPYWARE_DELETED_DROPPED_BLOCKED_STRIPPED = "ID_SPYWARE_DELETED_DROPPED_BLOCKED_STRIPPED";
        public static string XCH_ID_SPYWARE_QUARANTINED_ARCHIVED_UPLOADED = "ID_SPYWARE_QUARANTINED_ARCHIVED_UPLOADED";
        public static string XCH_ID_SPYWARE_PASSED_RENAMED_STAMPED = "ID_SPYWARE_PASSED_RENAMED_STAMPED";
        public static string XCH_ID_SPYWARE_NO_REQUIRED_ACTION = "ID_SPYWARE_NO_REQUIRED_ACTION";
        public static string XCH_ID_SPYWARE_FURTHER_ACTION_REQUIRED = "ID_SPYWARE_FURTHER_ACTION_REQUIRED";
        public static string XCH_ID_SPYWARE_ACTION_REQUIRED = "ID_SPYWARE_ACTION_REQUIRED";
        public static string XCH_ID_SPYWARE_UNSUCCESSFUL = "ID_SPYWARE_UNSUCCESSFUL";
        #endregion Antispyware
        #region Content Security
        //
        // CONTENT SECURITY INDICATOR
        //
        public static string XCH_ID_SECURITY_DELETED = "ID_SECURITY_DELETED";
        /// <summary>
        /// Both the field name and its value use the spelling "STRIPT".
        /// ContentSecurityActionTypeIDMapping reads this field for the key
        /// "VLF_AttachStripSuccess", so the value must stay in step with whatever consumes that ID.
        /// </summary>
        public static string XCH_ID_SECURITY_STRIPT = "ID_SECURITY_STRIPT";
        public static string XCH_ID_SECURITY_FORWARD = "ID_SECURITY_FORWARD";
        public static string XCH_ID_SECURITY_DELIVER = "ID_SECURITY_DELIVER";
        public static string XCH_ID_SECURITY_POSTPONE = "ID_SECURITY_POSTPONE";
        public static string XCH_ID_SECURITY_QUARANTINE = "ID_SECURITY_QUARANTINE";
        public static string XCH_ID_SECURITY_OTHER = "ID_SECURITY_OTHER";
        public static string XCH_ID_SECURITY_TOTAL = "ID_SECURITY_TOTAL";
        #endregion Content Security
        #region Web Security
        //
        // WEB SECURITY INDICATOR
        //
        public static string XCH_ID_WEB_SECURITY_FILENAME = "ID_WEB_SECURITY_FILENAME";
        public static string XCH_ID_WEB_SECURITY_MAIL = "ID_WEB_SECURITY_MAIL";
        public static string XCH_ID_WEB_SECURITY_SERVER = "ID_WEB_SECURITY_SERVER";
        public static string XCH_ID_WEB_SECURITY_URL = "ID_WEB_SECURITY_URL";
        public static string XCH_ID_WEB_SECURITY_SCRIPT = "ID_WEB_SECURITY_SCRIPT";
        public static string XCH_ID_WEB_SECURITY_FILETYPE = "ID_WEB_SECURITY_FILETYPE";
        public static string XCH_ID_WEB_SECURITY_USERDEFINE = "ID_WEB_SECURITY_USERDEFINE";
        public static string XCH_ID_WEB_SECURITY_TOTAL = "ID_WEB_SECURITY_TOTAL";
        public static string XCH_ID_WEB_SECURITY_OTHER = "ID_WEB_SECURITY_OTHER";
        public static string XCH_ID_WEB_SECURITY_SERVERDEFINE = "ID_WEB_SECURITY_SERVERDEFINE";
        public static string XCH_ID_WEB_SECURITY_WEBPOLICY = "ID_WEB_SECURITY_WEBPOLICY";
        public static string XCH_ID_WEB_SECURITY_FILEBLOCKING = "ID_WEB_SECURITY_FILEBLOCKING";
        public static string XCH_ID_WEB_SECURITY_MOBILECODE = "ID_WEB_SECURITY_MOBILECODE";
        public static string XCH_ID_WEB_SECURITY_SCANPOLICY = "ID_WEB_SECURITY_SCANPOLICY";
        public static string XCH_ID_WEB_SECURITY_URLBLOCKING = "ID_WEB_SECURITY_URLBLOCKING";
        public static string XCH_ID_WEB_SECURITY_WEBREPUTATION = "ID_WEB_SECURITY_WEBREPUTATION";
        public static string XCH_ID_WEB_SECURITY_URLFILTERING = "ID_WEB_SECURITY_URLFILTERING";
        public static string XCH_ID_WEB_SECURITY_ANTISPYWARE = "ID_WEB_SECURITY_ANTISPYWARE";
        public static string XCH_ID_WEB_SECURITY_ANTIPHARMING = "ID_WEB_SECURITY_ANTIPHARMING";
        public static string XCH_ID_WEB_SECURITY_ANTIPHISHING = "ID_WEB_SECURITY_ANTIPHISHING";
        public static string XCH_ID_WEB_SECURITY_PHISHSITE = "ID_WEB_SECURITY_PHISHSITE";
        public static string XCH_ID_WEB_SECURITY_PHISHPATTERN = "ID_WEB_SECURITY_PHISHPATTERN";
        public static string XCH_ID_WEB_SECURITY_CLIENTPOLICY = "ID_WEB_SECURITY_CLIENTPOLICY";
        #endregion Web Security
        #region Network Virus
        //
        // NETWORK VIRUS INDICATOR
        //
        public static string XCH_ID_NETWORK_VIRUS_PASS = "ID_NETWORK_VIRUS_PASS";
        /// <summary>
        /// These five IDs are exactly the values NetworkVirusActionTypeIDMapping returns for its
        /// "SA_" keys.
        /// </summary>
        public static string XCH_ID_NETWORK_VIRUS_DROP = "ID_NETWORK_VIRUS_DROP";
        public static string XCH_ID_NETWORK_VIRUS_QUARANTINE = "ID_NETWORK_VIRUS_QUARANTINE";
        public static string XCH_ID_NETWORK_VIRUS_OTHER = "ID_NETWORK_VIRUS_OTHER";
        public static string XCH_ID_NETWORK_VIRUS_TOTAL = "ID_NETWORK_VIRUS_TOTAL";
        #endregion Network Virus
        #region Service Violations
        //
        // SERVICE VIOLATIONS INDICATOR
        //
        public static string XCH_ID_SERVICE_VIOLATIONS = "ID_SERVICE_VIOLATIONS";
        #endregion Service Violations
        #region PFW
        //
        // PFW INDICATOR
        //
        public static string XCH_ID_PFW_ACCEPTED = "ID_PFW_ACCEPTED";
        public static string XCH_ID_PFW_DROPPED = "ID_PFW_DROPPED";
        public static string XCH_ID_PFW_REJECTED = "ID_PFW_REJECTED";
        public static string XCH_ID_PFW_RESET = "ID_PFW_RESET";
        public static string XCH_ID_PFW_ASKED = "ID_PFW_ASKED";
        public static string XCH_ID_PFW_UNKNOWN = "ID_PFW_UNKNOWN";
        public static string XCH_ID_PFW_TOTAL = "ID_PFW_TOTAL";
        //
        // PFW INDICATOR
        //
        public static string XCH_ID_PFW_ACCEPTED_LINK = "ID_PFW_ACCEPTED_LINK";
        /// <summary>
        /// The "_LINK" IDs are separate strings from the plain PFW IDs above, and none of the
        /// mapping tables in this class returns them.
        /// </summary>
        public static string XCH_ID_PFW_DROPPED_LINK = "ID_PFW_DROPPED_LINK";
        public static string XCH_ID_PFW_REJECTED_LINK = "ID_PFW_REJECTED_LINK";
        public static string XCH_ID_PFW_RESET_LINK = "ID_PFW_RESET_LINK";
        public static string XCH_ID_PFW_ASKED_LINK = "ID_PFW_ASKED_LINK";
        public static string XCH_ID_PFW_UNKNOWN_LINK = "ID_PFW_UNKNOWN_LINK";
        public static string XCH_ID_PFW_TOTAL_LINK = "ID_PFW_TOTAL_LINK";
        #endregion PFW

        #region SLF_SCAN_ACTION_RESULT
        //elements should always start at 0
        public static int SLF_SCAN_ACTION_RESULT_UNKNOWN = 0;
        /// <summary>
        /// Codes 0 and 1 sit below the success band, so a test such as code &gt;=
        /// SLF_SCAN_ACTION_RESULT_SUCCESS_BASE excludes them.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_NA = 1;
        //
        // Success Action, since 3.5
        //
        public static int SLF_SCAN_ACTION_RESULT_SUCCESS_BASE = 21;
        /// <summary>
        /// Static field initializers run in textual order, so each derived code reads the base
        /// declared above it. If a derived field were moved above its base, it would read the
        /// base's default of 0; CLEAN_S would then become 0 and collide with UNKNOWN. Because these
        /// fields are not const, reassigning SUCCESS_BASE later does not update the values already
        /// derived from it.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE;
        /// <summary>
        /// Success codes run from base+0 to base+24, that is 21 to 45. For example, DELETE_S is 21
        /// + 1 = 22 and UPLOAD_S is 21 + 17 = 38.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_DELETE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 1;
        public static int SLF_SCAN_ACTION_RESULT_MOVE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 2;
        public static int SLF_SCAN_ACTION_RESULT_RENAME_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 3;
        public static int SLF_SCAN_ACTION_RESULT_PASS_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 4;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_LEAVE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 5;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_DELETE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 6;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_RENAME_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 7;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_MOVE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 8;
        public static int SLF_SCAN_ACTION_RESULT_STRIP_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 9;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_STRIP_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 10;
        public static int SLF_SCAN_ACTION_RESULT_REPLACE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 11;
        public static int SLF_SCAN_ACTION_RESULT_DROP_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 12;
        public static int SLF_SCAN_ACTION_RESULT_ARCHIVE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 13;
        public static int SLF_SCAN_ACTION_RESULT_BLOCK_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 14;
        public static int SLF_SCAN_ACTION_RESULT_QUARANTINE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 15;
        public static int SLF_SCAN_ACTION_RESULT_STAMP_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 16;
        public static int SLF_SCAN_ACTION_RESULT_UPLOAD_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 17;

        //
        // Ext Actions
        //
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_QUARANTINE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 18;
        /// <summary>
        /// The extension codes continue the same sequence without a gap: CLEAN_F_QUARANTINE_S is 21
        /// + 18 = 39, up to NA_S at 21 + 21 = 42. NA_S is distinct from the plain NA code of 1.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_PASS_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 19;
        public static int SLF_SCAN_ACTION_RESULT_DENY_ACCESS_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 20;
        public static int SLF_SCAN_ACTION_RESULT_NA_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 21;

        //
        // CALLEDOR Plugin, since 3.5
        //
        public static int SLF_SCAN_ACTION_RESULT_REBOOT_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 22;
        /// <summary>
        /// UNSAFE_TO_DELETE_S is 21 + 23 = 44 and INCOMPLETE_SCAN_S is 21 + 24 = 45, the highest
        /// success code. Values 46 to 120 are unassigned but still fall inside the success band.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_UNSAFE_TO_DELETE_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 23;
        public static int SLF_SCAN_ACTION_RESULT_INCOMPLETE_SCAN_S = SLF_SCAN_ACTION_RESULT_SUCCESS_BASE + 24;

        //
        // Failure Action, since 3.5
        //
        public static int SLF_SCAN_ACTION_RESULT_SUCCESS_LIMIT = 120; // source is SPESEC_SCANNER_ACTION_RESULT
        /// <summary>
        /// SUCCESS_LIMIT (120) and FAILURE_BASE (121) are literals, not derived. A code's band can
        /// therefore be found by range: 21 to 120 is success and 121 to 220 is failure. Each
        /// failure code equals its success counterpart plus 100 (121 - 21); for example, DELETE_F =
        /// 122 = DELETE_S 22 + 100.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_FAILURE_BASE = 121;
        /// <summary>
        /// Names with "_F_" in the middle, such as CLEAN_F_DELETE_S (21 + 6 = 27), belong to the
        /// success band, while CLEAN_F itself is the first failure code at 121. Classify a code by
        /// its numeric range or final suffix, not by an "_F" inside the name.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE;
        public static int SLF_SCAN_ACTION_RESULT_DELETE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 1;
        public static int SLF_SCAN_ACTION_RESULT_MOVE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 2;
        public static int SLF_SCAN_ACTION_RESULT_RENAME_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 3;
        public static int SLF_SCAN_ACTION_RESULT_PASS_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 4;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_LEAVE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 5;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_DELETE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 6;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_RENAME_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 7;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_MOVE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 8;
        public static int SLF_SCAN_ACTION_RESULT_STRIP_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 9;
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_STRIP_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 10;
        public static int SLF_SCAN_ACTION_RESULT_REPLACE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 11;
        public static int SLF_SCAN_ACTION_RESULT_DROP_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 12;
        public static int SLF_SCAN_ACTION_RESULT_ARCHIVE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 13;
        public static int SLF_SCAN_ACTION_RESULT_BLOCK_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 14;
        public static int SLF_SCAN_ACTION_RESULT_QUARANTINE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 15;
        public static int SLF_SCAN_ACTION_RESULT_STAMP_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 16;
        public static int SLF_SCAN_ACTION_RESULT_UPLOAD_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 17;

        //
        // Ext Actions
        //
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_QUARANTINE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 18;
        /// <summary>
        /// The failure extension codes mirror the success ones: CLEAN_F_PASS_F is 121 + 19 = 140,
        /// against CLEAN_F_PASS_S at 40.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_CLEAN_F_PASS_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 19;
        public static int SLF_SCAN_ACTION_RESULT_DENY_ACCESS_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 20;
        public static int SLF_SCAN_ACTION_RESULT_NA_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 21;

        //
        // CALLEDOR Plugin, since 3.5
        //
        public static int SLF_SCAN_ACTION_RESULT_REBOOT_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 22;
        /// <summary>
        /// INCOMPLETE_SCAN_F, at 121 + 24 = 145, is the highest failure code. Values 146 to 220 are
        /// unassigned within the failure band.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_UNSAFE_TO_DELETE_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 23;
        public static int SLF_SCAN_ACTION_RESULT_INCOMPLETE_SCAN_F = SLF_SCAN_ACTION_RESULT_FAILURE_BASE + 24;
        /// <summary>
        /// FAILURE_LIMIT sits 100 above SUCCESS_LIMIT, so both bands are exactly 100 wide. Like the
        /// other limits it is a literal, and it does not move if FAILURE_BASE is changed.
        /// </summary>
        public static int SLF_SCAN_ACTION_RESULT_FAILURE_LIMIT = 220;
        #endregion SLF_SCAN_ACTION_RESULT

        #region SLF_BLOCKING
        /// <summary>
        /// Blocking-type codes are fixed literals, not derived from a base, and the numbering has
        /// gaps: 10, 18 to 19, 23 to 30, 37 to 40, 49 to 59 and 61 to 69 are unassigned. Code that
        /// switches on these values needs a default branch for numbers outside the listed set.
        /// </summary>
        public static int SLF_BLOCKING_TYPE_UNKNOWN = 0;
        public static int SLF_BLOCKING_TYPE_FILENAME = 1;
        public static int SLF_BLOCKING_TYPE_WEB_MAIL_SITE = 2;
        public static int SLF_BLOCKING_TYPE_WEB_SERVER = 3;
        public static int SLF_BLOCKING_TYPE_URL_PATTERN = 4;
        public static int SLF_BLOCKING_TYPE_JAVA_VB_SCRIPT = 5;
        public static int SLF_BLOCKING_TYPE_TRUE_FILETYPE = 6;
        public static int SLF_BLOCKING_TYPE_USER_DEFINE = 7;
        public static int SLF_BLOCKING_TYPE_SERVER_DEFINE = 8;
        public static int SLF_BLOCKING_TYPE_WEB_POLICY = 9;
        /// <summary>
        /// The PHISH_ codes fill 11 to 17 without a gap, so a range test from 11 to 17 selects
        /// exactly these seven.
        /// </summary>
        public static int SLF_BLOCKING_TYPE_PHISH_PHISH = 11;
        public static int SLF_BLOCKING_TYPE_PHISH_SPYWARE = 12;
        public static int SLF_BLOCKING_TYPE_PHISH_VIRUS_ACCOMPLICE = 13;
        public static int SLF_BLOCKING_TYPE_PHISH_FORGED_SIGNATURE = 14;
        public static int SLF_BLOCKING_TYPE_PHISH_DISEASE_VECTOR = 15;
        public static int SLF_BLOCKING_TYPE_PHISH_MAL_APPLET = 16;
        public static int SLF_BLOCKING_TYPE_PHISH_REPUTATION = 17;
        /// <summary>
        /// The three POLICY_ codes occupy 20 to 22.
        /// </summary>
        public static int SLF_BLOCKING_TYPE_POLICY_IP_TRANSLATE = 20;
        public static int SLF_BLOCKING_TYPE_POLICY_JAVA_SCAN = 21;
        public static int SLF_BLOCKING_TYPE_POLICY_MMC = 22;
        /// <summary>
        /// Codes 31 to 36 are contiguous; the extra spaces before 31 have no effect on the value.
        /// </summary>
        public static int SLF_BLOCKING_TYPE_PHARMING =   31;
        public static int SLF_BLOCKING_TYPE_URL_BLOCKING = 32;
        public static int SLF_BLOCKING_TYPE_URL_FILTERING = 33;
        public static int SLF_BLOCKING_TYPE_CLIENT_IP_BLOCKING = 34;
        public static int SLF_BLOCKING_TYPE_DESTINATION_PORT_BLOCKING = 35;
        public static int SLF_BLOCKING_TYPE_WEB_REPUTATION = 36;
        /// <summary>
        /// Codes 41 to 48 are contiguous and cover file type, the count, size, layer, time and
        /// ratio limits, password protection and restricted spyware type.
        /// </summary>
        public static int SLF_BLOCKING_TYPE_UNSUPPORTED_FILE_TYPE = 41;
        public static int SLF_BLOCKING_TYPE_EXCEED_FILE_COUNT_LIMIT = 42;
        public static int SLF_BLOCKING_TYPE_EXCEED_FILE_SIZE_LIMIT = 43;
        public static int SLF_BLOCKING_TYPE_EXCEED_DECOMPRESS_LAYER_LIMIT = 44;
        public static int SLF_BLOCKING_TYPE_EXCEED_DECOMPRESS_TIME_LIMIT = 45;
        public static int SLF_BLOCKING_TYPE_EXCEED_COMPRESSION_RATIO_LIMIT = 46;
        public static int SLF_BLOCKING_TYPE_PASSWORD_PROTECTED_FILE = 47;
        public static int SLF_BLOCKING_TYPE_RESTRICTED_SPYWARE_TYPE = 48;
        public static int SLF_BLOCKING_TYPE_STRING_PATTERN = 60;
        /// <summary>
        /// 70 is the highest blocking code, above the lone 60 for STRING_PATTERN.
        /// </summary>
        public static int SLF_BLOCKING_TYPE_INTELLI_TUNNEL = 70;
        #endregion SLF_BLOCKING
    }
}

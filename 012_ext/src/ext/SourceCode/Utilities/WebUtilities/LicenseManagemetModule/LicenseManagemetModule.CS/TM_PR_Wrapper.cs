/*
 * Reads the license state of the main product and of the OPS, VAS and DCS add-ons into a PRInfoSet
 * through GetTMCMACInfo. For each product it finds the profile file named in PRRecord.xml, reads
 * its 80 bytes and passes them to TmPRWrapper routines for the trial flag, expiry state and days
 * left. An add-on counts as activated only when PRRecord.xml has a Group for it, its profile file
 * reads, and the activation code inside its license matches its product and application codes.
 * Every path is combined with m_strCMRootFolder, so set it before calling. Each query reloads the
 * files and nothing is cached.
 */
using System;
using System.Xml;
using System.Text;
using ALMEZO.PR.SERVER;
using System.IO;
using System.Runtime.InteropServices; // for Stuct Define

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.LicenseManagemetModule
{
    internal class TM_PR_Wrapper
    {
        #region // PR XML file acceptable tag name
        /// <summary>
        /// Values of the Name attribute on P elements in PRRecord.xml, looked up through
        /// GetPR_XML_ValueByName.
        /// </summary>
        private const string ID_XML_PR_PRODUCT_NAME = "PC";
        private const string ID_XML_PR_APPLICATION_NAME = "AN";
        private const string ID_XML_PR_ACCODE_NAME = "AC";
        private const string ID_XML_PR_PROFILE_NAME = "ProfileName";
        private const string ID_XML_PR_PRODUCT_VERSION_NAME = "ProductVerion";
        #endregion
        #region // ID_XML_PR_APPLICATION_NAME allowable value, 2 charactors for one application
        /// <summary>
        /// ID_PR_SERVER_PRODUCT_CODE also stands for the main product itself. GetLicenseFile turns
        /// it into an empty group so that the ungrouped entries under MSG are searched.
        /// </summary>
        private const string ID_PR_SERVER_PRODUCT_CODE = "TM";                  // product code
        private const string ID_PR_GOLDEN_PRODUCT_CODE = "AP";          // golden product code
        private const string ID_PR_NEAT_SUITE_PRODUCT_CODE = "NS";      // Neat Suite product code
        #endregion
        #region CALLEDOR Product and Application code
        /// <summary>
        /// isProductAcCode accepts the enterprise and standard names for the main product. The
        /// enterprise name is also compared with the AN value in PRRecord.xml to decide the
        /// enterprise edition.
        /// </summary>
        private const string ID_PR_ENT_APP_NAME = "VE";       // ENT application code
        private const string ID_PR_STD_APP_NAME = "VS";       // STD application code
        private const string ID_PR_NEAT_SUITE_APP_NAME = "MB";
        #endregion
        #region CM OPS, DCS, VAS product And Application code
        /// <summary>
        /// These codes also serve as the Type attribute of the add-on Group elements in
        /// PRRecord.xml, and as the ProductCode expected in each add-on's activation code.
        /// </summary>
        private const string ID_PR_DCS_PRODUCT_CODE = "DC";  // DCS product code
        private const string ID_PR_OPS_PRODUCT_CODE = "OP";  // OPS product code
        private const string ID_PR_VAS_PRODUCT_CODE = "VA";  // VAS product code

        private const string ID_PR_DCS_APP_NAME = "ZZ";		// DCS application code
        private const string ID_PR_OPS_APP_NAME = "ZZ";		// OPS application code
        private const string ID_PR_VAS_APP_NAME = "ZZ";		// VAS application code

        /// <summary>
        /// isDcsAcCode and isOpsAcCode compare the decomposed ApplicationName against these. The
        /// VAS value equals ID_ALL_OS_PLATFORM.
        /// </summary>
        private const string ID_PR_DCS_AP_CODE_IN_ACKEY = "DA"; // DCS, OPS, VAS application code in activation code
        private const string ID_PR_OPS_AP_CODE_IN_ACKEY = "SZ";
        private const string ID_PR_VAS_AP_CODE_IN_ACKEY = "ZZ";
        #endregion

        #region CALLEDOR Platform Code
     	/// <summary>
     	/// ID_ALL_OS_PLATFORM is also compared against application names in the is*AcCode checks,
     	/// where it is accepted in place of a specific application code.
     	/// </summary>
     	private const string ID_WINDOWS_PLATFORM = "WW";		// Windows OS
		private const string ID_ALL_OS_PLATFORM = "ZZ";		// All OS
		#endregion
        /// <summary>
        /// Selects which add-on IsAppActivated checks. ID_CM is not handled there and yields false.
        /// </summary>
        private enum APP_TYPE
        {
            ID_CM,
            ID_OPS,
            ID_DCS,
            ID_VAS
        };

        #region License Wrapper
        /// <summary>
        /// Read from m_strCMRootFolder. It supplies each product's profile file name and the PC and
        /// AN values.
        /// </summary>
        private const string PR_RECORD_FILENAME = "PRRecord.xml";
        /// <summary>
        /// Profile size in bytes. Get_LicenseProfile_from_LicenseFile copies the file only when its
        /// length is exactly 80.
        /// </summary>
        private const int PR_LICENSE_PROFILE_LEN = 80;
        /// <summary>
        /// Return codes of the TmPRWrapper calls. Any value other than PR_SUCCESS is treated as
        /// failure.
        /// </summary>
        private const int PR_SUCCESS = 0;
        private const int PR_ERROR = -1;
        private const int PR_ACTIVATION_CODE_LEN = 31;
        /// <summary>
        /// Folder holding PRRecord.xml and the profile files. With the default empty string,
        /// Path.Combine returns the bare file name, which resolves against the process's current
        /// directory.
        /// </summary>
        public string m_strCMRootFolder = "";
        /// <summary>
        /// Plain copy of the PrLicenseInfo fields this class uses, filled by GetPRInformation.
        /// </summary>
        public struct CS_PR_INFO
        {
            public string strExpiredDate;
            public string strCtGracePeriod;
            public string strOSVersion;

            public string strAppName;
            public string strProductCode;
            public string strLaguageVersion;
            public string strAC;
            /// <summary>
            /// False only when the license VersionType starts with '1'.
            /// </summary>
            public bool bIsTrialVersion;
        };
        #endregion

        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(TM_PR_Wrapper));

        public TM_PR_Wrapper()
        {
        }

        /// <summary>
        /// Fills prInfoSet and always returns true. Failures inside are only logged and show up as
        /// default or pessimistic values. The main product is checked first, then OPS, VAS and DCS,
        /// and each add-on is queried only after IsAppActivated succeeds for it. For an add-on that
        /// is not activated, the trial, grace and day fields keep whatever the caller passed in.
        /// </summary>
        public bool GetTMCMACInfo(ref PRInfoSet prInfoSet)
        {
            #region Trace
            m_log.Info("==> GetTMCMACInfo()");
            Boolean bIsInGrace = false;
            int nExpiredDays = 0;
            #endregion

            // Expired is the default. bIsExpired is overwritten just below, but each add-on flag
            // keeps true unless its add-on turns out to be activated.
            prInfoSet.bIsExpired = true;
            prInfoSet.bDCSExpired = true;
            prInfoSet.bOPSExpired = true;
            prInfoSet.bVAExpired = true;
            // Enterprise needs an activated main product plus an AN value in PRRecord.xml equal to
            // the enterprise application code.
            prInfoSet.bIsEnterpriseVersion = IsEnterpriseVersion();
            prInfoSet.bIsTrialVersion = IsTrialVersion(ID_PR_SERVER_PRODUCT_CODE);
            prInfoSet.bIsExpired = IsExpired(ID_PR_SERVER_PRODUCT_CODE);
            // The grace state and the day count come from separate queries, each rereading the
            // same profile file.
            bIsInGrace = IsExpiredWithInGracePeriod(ID_PR_SERVER_PRODUCT_CODE); prInfoSet.bIsInGrace = bIsInGrace;
            nExpiredDays = GetNumberOfDaysBeforeExpired(ID_PR_SERVER_PRODUCT_CODE); prInfoSet.nExpiredDays = nExpiredDays;
            prInfoSet.bOPSActivate = IsAppActivated(APP_TYPE.ID_OPS);


            // Only OPS gets a grace flag. VAS and DCS below fill only trial, expired and days.
            if (prInfoSet.bOPSActivate)
            {
                prInfoSet.bOPSTrialVersion = IsTrialVersion(ID_PR_OPS_PRODUCT_CODE);
                prInfoSet.bOPSExpired = IsExpired(ID_PR_OPS_PRODUCT_CODE);
                bIsInGrace = IsExpiredWithInGracePeriod(ID_PR_OPS_PRODUCT_CODE); prInfoSet.bIsOPSInGrace = bIsInGrace;
                nExpiredDays = GetNumberOfDaysBeforeExpired(ID_PR_OPS_PRODUCT_CODE); prInfoSet.nOPSExpiredDays = nExpiredDays;
            }
            else
            {
                m_log.Info("OPS is NOT active");
            }

            prInfoSet.bVAActivate = IsAppActivated(APP_TYPE.ID_VAS);

            if (prInfoSet.bVAActivate)
            {
                prInfoSet.bVATrialVersion = IsTrialVersion(ID_PR_VAS_PRODUCT_CODE);
                prInfoSet.bVAExpired = IsExpired(ID_PR_VAS_PRODUCT_CODE);
                nExpiredDays = GetNumberOfDaysBeforeExpired(ID_PR_VAS_PRODUCT_CODE); prInfoSet.nVAExpiredDays = nExpiredDays;
            }
            else
            {
                m_log.Info("VA is NOT active");
            }

            prInfoSet.bDCSActivate = IsAppActivated(APP_TYPE.ID_DCS);
            if (prInfoSet.bDCSActivate)
            {
                prInfoSet.bDCSTrialVersion = IsTrialVersion(ID_PR_DCS_PRODUCT_CODE);
                prInfoSet.bDCSExpired = IsExpired(ID_PR_DCS_PRODUCT_CODE);
                nExpiredDays = GetNumberOfDaysBeforeExpired(ID_PR_DCS_PRODUCT_CODE); prInfoSet.nDCSExpiredDays = nExpiredDays;
            }
            else
            {
                m_log.Info("DCS is NOT active");
            }
           
            #region Trace
            m_log.Info("<== GetTMCMACInfo()");
            #endregion
            return true;
        }
        #region private Function
        /// <summary>
        /// True only when the license state is PR_S_EXPIRED_WITH_INGRACE. Any other state,
        /// including a plain PR_S_EXPIRED, gives false.
        /// </summary>
        private Boolean IsExpiredWithInGracePeriod(string strName)
        {
            #region Trace
            m_log.Info("==> IsExpiredWithInGracePeriod(), strName = " + strName);
            #endregion

            Boolean bResult = false;

            TmPRWrapper.PR_STATE_LF state = GetLicenseStatus(strName);
            if (state == TmPRWrapper.PR_STATE_LF.PR_S_EXPIRED_WITH_INGRACE)
            {
                bResult = true;
            }

            #region Trace
            m_log.Info("<== IsExpiredWithInGracePeriod(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Reads a profile file, taken relative to m_strCMRootFolder, into licenseProfile.lic. The
        /// bytes are copied only for a file of exactly 80 bytes. A file of another size still
        /// returns true and leaves lic as it was. False comes back only when opening or reading
        /// throws.
        /// </summary>
        private bool Get_LicenseProfile_from_LicenseFile(string strFileName, ref TmPRWrapper.PrLicenseProfile licenseProfile)
        {
            #region Trace
            m_log.Info("==> Get_LicenseProfile_from_LicenseFile(), strFileName = " + strFileName);
            #endregion
            bool bResult = false;


            string l_Tem = Path.Combine(m_strCMRootFolder, strFileName);
            try
            {
                FileStream PRFile = new FileStream(l_Tem, FileMode.Open, FileAccess.Read);
                BinaryReader PRFileBR = new BinaryReader(PRFile);
                long iFileBitLen = new FileInfo(l_Tem).Length;
                // Example: a 79-byte or 81-byte file skips the read, so the caller's profile stays
                // unchanged.
                if (80 == iFileBitLen)
                {
                    licenseProfile.lic = PRFileBR.ReadBytes(PR_LICENSE_PROFILE_LEN);
                }
                PRFile.Close();
                PRFile.Dispose();
                PRFileBR.Close();

                bResult = true;
            }
            catch (Exception e)
            {
                // A missing file, denied access or any other I/O exception ends here and yields
                // false.
                m_log.Error("Can't access PR file - " + l_Tem, e);
            }

            #region Trace
            m_log.Info("<== Get_LicenseProfile_from_LicenseFile(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Finds a product's profile file name in PRRecord.xml and reads the file. strName is
        /// passed by ref and rewritten: the main product code becomes an empty string, so the
        /// lookup searches the P entries under MSG instead of a Group. The caller's variable
        /// changes too.
        /// </summary>
        private bool GetLicenseFile(ref string strName, ref TmPRWrapper.PrLicenseProfile licenseProfile)
        {
            #region Trace
            m_log.Info("==> GetLicenseFile(), strName = " + strName);
            #endregion
            bool bResult = false;
            strName = (strName == ID_PR_SERVER_PRODUCT_CODE) ? "" : strName;
            string strLicenseFileName = GetPR_XML_ValueByName(ID_XML_PR_PROFILE_NAME, strName);
            // Null means no matching P element was found. A failed XML load returns an empty
            // string instead, so that case goes on to the file read.
            if (strLicenseFileName == null)
            {
                m_log.Warn("strLicenseFileName is empty");
            }
            else
            {
                bResult = Get_LicenseProfile_from_LicenseFile(strLicenseFileName, ref licenseProfile);
            }
            #region Trace
            m_log.Info("<== GetLicenseFile(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Here "exists" means the profile file named in PRRecord.xml could be opened and read, not
        /// only that it is on disk.
        /// </summary>
        private Boolean IsLicenseFileExist(string strName)
        {
            #region Trace
            m_log.Info("==> IsLicenseFileExist(), strName = " + strName);
            #endregion
            bool bIsExist = false;
            TmPRWrapper.PrLicenseProfile licenseProfile = new TmPRWrapper.PrLicenseProfile();
            bIsExist = GetLicenseFile(ref strName, ref licenseProfile);
            #region Trace
            m_log.Info("<== IsLicenseFileExist(), bIsExist = " + bIsExist);
            #endregion
            return bIsExist;
        }
        /// <summary>
        /// Reads the profile and decodes it with PR_getLicenseInfo into structPRInfo. Returns
        /// PR_ERROR when the profile cannot be located or read, and otherwise the code from
        /// PR_getLicenseInfo. structPRInfo is written only when that code is PR_SUCCESS.
        /// </summary>
        private int GetPRInformation(string strName, ref TM_PR_Wrapper.CS_PR_INFO structPRInfo)
        {
            #region Trace
            m_log.Info("==> GetPRInformation(), strName = " + strName);
            #endregion
            int iRetCode = PR_ERROR;
            TmPRWrapper.PrLicenseProfile licenseProfile = new TmPRWrapper.PrLicenseProfile();
            TmPRWrapper.PrLicenseInfo PRLicenseInfo = new TmPRWrapper.PrLicenseInfo();
            if (GetLicenseFile(ref strName, ref licenseProfile))
            {
                iRetCode = TmPRWrapper.PR_getLicenseInfo( ref licenseProfile, ref PRLicenseInfo);
                if (iRetCode == PR_SUCCESS)
                {
                    structPRInfo.strAppName = PRLicenseInfo.ApplicationName;
                    structPRInfo.strProductCode = PRLicenseInfo.ProductCode;
                    // A first VersionType character of '1' marks a full license. Any other
                    // character is treated as trial.
                    if (PRLicenseInfo.VersionType[0] == '1')
                    {
                        structPRInfo.bIsTrialVersion = false;
                    }
                    else
                    {
                        structPRInfo.bIsTrialVersion = true;
                    }
                    structPRInfo.strCtGracePeriod = PRLicenseInfo.GracePeriod;
                    structPRInfo.strLaguageVersion = PRLicenseInfo.LanguageVersion;
                    structPRInfo.strOSVersion = PRLicenseInfo.LanguageVersion;
                    structPRInfo.strExpiredDate = PRLicenseInfo.ExpirationDate;
                    structPRInfo.strAC = PRLicenseInfo.AC;
                }
                else
                {
                    m_log.Error("PR_getLicenseInfo failed (Code:" + iRetCode + ")");
                }
            }
            else
            {
                m_log.Error("GetLicenseFile failed");
            }
            #region Trace
            m_log.Info("<== GetPRInformation(), iRetCode = " + iRetCode);
            #endregion
            return iRetCode;
        }
        /// <summary>
        /// Splits a dashed activation code into its fields in two steps: strip the dashes, then
        /// decompose the compact string. l_structAC is filled only when both steps return
        /// PR_SUCCESS. Otherwise it keeps what the caller passed, which in the is*AcCode callers is
        /// a newly constructed struct.
        /// </summary>
        private bool DecomposeActivationCode(ref string strDashAc, ref TmPRWrapper.PrActivationCode l_structAC)
        {
            #region Trace
            m_log.Info("==> DecomposeActivationCode(), strDashAC = " + strDashAc);
            #endregion
            int piRetCode;
            bool bResult = false;
			
			const int iCOMPOSED_AC_LENGTH = 32;   // 32 or 40 charactors
			StringBuilder sbComposedAc = new StringBuilder(iCOMPOSED_AC_LENGTH);
			// PR_removeAcDash writes the undashed code into sbComposedAc, which is used only after
			// a PR_SUCCESS return.
			piRetCode = TmPRWrapper.PR_removeAcDash(strDashAc, sbComposedAc);
			if (piRetCode == PR_SUCCESS)
			{
				piRetCode = TmPRWrapper.PR_decomposeActivationCode(sbComposedAc.ToString(), ref l_structAC);
				if (piRetCode == PR_SUCCESS)
				{
					bResult = true;
				}
				else
				{
					m_log.Error("PR_decomposeActivationCode failed (Code:" + piRetCode + ")");
				}
			}
			else
			{
				m_log.Error("PR_removeAcDash failed (Code:" + piRetCode + ")");
			}

            #region Trace
            m_log.Info("<== DecomposeActivationCode(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Decides whether an activation code belongs to the main product. Golden and Neat Suite
        /// product codes pass outright. Any other code must name the Windows or all-OS platform and
        /// an enterprise, standard or all-OS application name. When decomposition fails, the error
        /// is logged and the same tests then run on the newly constructed struct.
        /// </summary>
        private bool isProductAcCode(string strDashAC)
        {
            #region Trace
            m_log.Info("==> isProductAcCode(), strDashAC = " + strDashAC);
            #endregion
            bool bResult = false;
            TmPRWrapper.PrActivationCode l_structAC = new TmPRWrapper.PrActivationCode();
            if (!DecomposeActivationCode(ref strDashAC, ref l_structAC))
            {
                m_log.Error("DecomposeActivationCode failed");
            }
            if (l_structAC.ProductCode == ID_PR_GOLDEN_PRODUCT_CODE)
            {
                bResult = true;
             }     
            else if (l_structAC.ProductCode == ID_PR_NEAT_SUITE_PRODUCT_CODE)
            {
                bResult = true;
            }
            else
            {
                // Example: OSVersion WW with ApplicationName VS passes, and ZZ with VE passes. Any
                // other OS code fails whatever the application name.
                bool bWinOSPlatform = (l_structAC.OSVersion == ID_WINDOWS_PLATFORM || l_structAC.OSVersion == ID_ALL_OS_PLATFORM);
                bool bProdAppName = (l_structAC.ApplicationName == ID_PR_ENT_APP_NAME || l_structAC.ApplicationName == ID_PR_STD_APP_NAME || l_structAC.ApplicationName == ID_ALL_OS_PLATFORM);
                bResult = ((bWinOSPlatform) && (bProdAppName));
            }

            #region Trace
            m_log.Info("<== isProductAcCode(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Accepts a DCS activation code. A golden product code passes outright. Otherwise the
        /// product code must be DC and the application code DA or ZZ. A Neat Suite product code is
        /// not accepted here, and a failed decomposition gives false.
        /// </summary>
        private bool isDcsAcCode(string strDashAC)
        {
            #region Trace
            m_log.Info("==> isDcsAcCode(), strDashAC = " + strDashAC);
            #endregion
            bool bResult = false;
            TmPRWrapper.PrActivationCode l_structAC = new TmPRWrapper.PrActivationCode();
            if (!DecomposeActivationCode(ref strDashAC, ref l_structAC))
            {
                m_log.Error("DecomposeActivationCode failed");
            }
			else if (l_structAC.ProductCode == ID_PR_GOLDEN_PRODUCT_CODE)
			{
				bResult = true;
			}
			else
			{
				if (l_structAC.ProductCode == ID_PR_DCS_PRODUCT_CODE)
				{
                    if ((ID_PR_DCS_AP_CODE_IN_ACKEY == l_structAC.ApplicationName) || (ID_ALL_OS_PLATFORM == l_structAC.ApplicationName))
					{
						bResult = true;
					}
				}
			}

            #region Trace
            m_log.Info("==> isDcsAcCode(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Accepts a VAS activation code. Golden and Neat Suite product codes pass outright.
        /// Otherwise the product code must be VA and the application code ZZ, the value of both
        /// constants compared. A failed decomposition gives false.
        /// </summary>
        private bool isVasAcCode(string strDashAC)
        {
            #region Trace
            m_log.Info("==> isVasAcCode(), strDashAC = " + strDashAC);
            #endregion
            bool bResult = false;
            TmPRWrapper.PrActivationCode l_structAC = new TmPRWrapper.PrActivationCode();
            if (!DecomposeActivationCode(ref strDashAC, ref l_structAC))
            {
                m_log.Error("DecomposeActivationCode failed");
            }
			else if (l_structAC.ProductCode == ID_PR_GOLDEN_PRODUCT_CODE)
			{
				bResult = true;
			}
        	else if (l_structAC.ProductCode == ID_PR_NEAT_SUITE_PRODUCT_CODE)
            {
                bResult = true;
            }
            else
            {
                if (l_structAC.ProductCode == ID_PR_VAS_PRODUCT_CODE)
                {
					if ((ID_ALL_OS_PLATFORM == l_structAC.ApplicationName) || (ID_PR_VAS_AP_CODE_IN_ACKEY == l_structAC.ApplicationName))
					{
						bResult = true;
					}
                }
            }

            #region Trace
            m_log.Info("==> isVasAcCode(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Accepts an OPS activation code. Golden and Neat Suite product codes pass outright.
        /// Otherwise the product code must be OP and the application code SZ or ZZ. A failed
        /// decomposition gives false.
        /// </summary>
        private bool isOpsAcCode(string strDashAC)
        {
            #region Trace
            m_log.Info("==> isOpsAcCode(), strDashAC = " + strDashAC);
            #endregion
            bool bResult = false;
            TmPRWrapper.PrActivationCode l_structAC = new TmPRWrapper.PrActivationCode();
            if (!DecomposeActivationCode(ref strDashAC, ref l_structAC))
            {
                m_log.Error("DecomposeActivationCode failed");
            }
            else if (l_structAC.ProductCode == ID_PR_GOLDEN_PRODUCT_CODE)
            {
                bResult = true;
            }
            else if (l_structAC.ProductCode == ID_PR_NEAT_SUITE_PRODUCT_CODE)
            {
                bResult = true;
            }
            else
            {
                if (l_structAC.ProductCode == ID_PR_OPS_PRODUCT_CODE)
                {
                    if ((ID_PR_OPS_AP_CODE_IN_ACKEY == l_structAC.ApplicationName) || (ID_ALL_OS_PLATFORM == l_structAC.ApplicationName))
                    {
                        bResult = true;
                    }
                }
            }

            #region Trace
            m_log.Info("==> isOpsAcCode(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Checks that the activation code stored in a product's license belongs to that product.
        /// The license AC field is redashed with PR_composeAcDash and passed to the matching
        /// is*AcCode check, which strips the dashes again before decomposing. strName must be TM,
        /// OP, DC or VA; any other value leaves the result false.
        /// </summary>
        private bool IsLicenseFileCorrect(string strName)
        {
            #region Trace
            m_log.Info("==> IsLicenseFileCorrect(), strName = " + strName);
            #endregion
            bool bIsCorrect = false;
            TM_PR_Wrapper.CS_PR_INFO PRInfo = new TM_PR_Wrapper.CS_PR_INFO();
            if (GetPRInformation(strName, ref PRInfo) != PR_SUCCESS)
            {
                m_log.Error("GetPRInformation or PR_getLicenseInfo failed");
            }
            else
            {
                string strACDash = PRInfo.strAC;
                const int iCOMPOSED_AC_LEN = 64;     // 47, 55
                StringBuilder  sbComposed = new StringBuilder(iCOMPOSED_AC_LEN);
                int iRetCode = TmPRWrapper.PR_composeAcDash(strACDash, sbComposed);
                if (iRetCode != PR_SUCCESS)
                {
                    m_log.Error("PR_composeAcDash failed, (Code:" + iRetCode + ")");
                }
                else
                {

                    if (strName == ID_PR_SERVER_PRODUCT_CODE)
                    {
                        bIsCorrect = isProductAcCode(sbComposed.ToString());
                    }
                    else if (strName == ID_PR_OPS_PRODUCT_CODE)
                    {
                        bIsCorrect = isOpsAcCode(sbComposed.ToString());
                    }
                    else if (strName == ID_PR_DCS_PRODUCT_CODE)
                    {
                        bIsCorrect = isDcsAcCode(sbComposed.ToString());
                    }
                    else if (strName == ID_PR_VAS_PRODUCT_CODE)
                    {
                        bIsCorrect = isVasAcCode(sbComposed.ToString());
                    }
                }
            }
            #region Trace
            m_log.Info("<== IsLicenseFileCorrect(), bIsCorrect = " + bIsCorrect);
            #endregion
            return bIsCorrect;
        }
        /// <summary>
        /// The main product counts as activated when PRRecord.xml gives a PC value and the main
        /// license file reads and carries a matching activation code. A missing PC entry returns
        /// null, not an empty string, so the check below stops only a failed XML load.
        /// </summary>
        private Boolean IsProductActivated()
        {
            #region Trace
            m_log.Info("==> IsProductActivated()");
            #endregion
            bool bResult = false;
            string strProduceName = GetPR_XML_ValueByName(ID_XML_PR_PRODUCT_NAME, null);
            if (strProduceName == "")
            {
                m_log.Error("strProduceName is empty");
            }
            else
            {
                // && short-circuits, so the activation code is checked only after the profile has
                // been read once. IsLicenseFileCorrect then reads the profile again.
                bResult = IsLicenseFileExist(ID_PR_SERVER_PRODUCT_CODE) && IsLicenseFileCorrect(ID_PR_SERVER_PRODUCT_CODE);
            }
            #region Trace
            m_log.Info("<== IsProductActivated(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Enterprise needs an activated main product and an AN value under MSG equal to the
        /// enterprise application code. A standard or missing AN gives false.
        /// </summary>
        private Boolean IsEnterpriseVersion()
        {
            #region Trace
            m_log.Info("==> IsEnterpriseVersion()");
            #endregion
            bool bResult = false;
            if (IsProductActivated())
            {
                m_log.Info("Product is actived");
                bResult = (ID_PR_ENT_APP_NAME == GetPR_XML_ValueByName(ID_XML_PR_APPLICATION_NAME, null));
            }
            else
            {
                m_log.Info("Product is not actived");
            }
            #region Trace
            m_log.Info("<== IsEnterpriseVersion(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Returns a Value attribute from PRRecord.xml, reloading the file on each call. With no
        /// group, it takes the first P with the given Name whose parent is MSG. With a group, it
        /// takes the first P with that Name anywhere under the Group of matching Type. The result
        /// is null when nothing matches. It is an empty string when loading or querying throws,
        /// including a matching P that has no Value attribute.
        /// </summary>
        private string GetPR_XML_ValueByName(string strName, string strGroup)
        {
            #region Trace
            m_log.Info("==> GetPR_XML_ValueByName(), strName = " + strName + ", strGroup = " + strGroup);
            #endregion
            string strValue = null;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Path.Combine(m_strCMRootFolder, PR_RECORD_FILENAME));

				if (strGroup == null || strGroup == "")
				{
					// Example: strName AN gives //P[@Name='AN'], which matches at any depth. The
					// loop keeps only the first one directly under MSG.
					XmlNodeList xList = xDoc.SelectNodes("//P[@Name='" + strName + "']");
					for (int i = 0; i < xList.Count; i++)
					{
						if (xList[i].ParentNode.Name != "Group")
						{
							if (xList[i].ParentNode.Name == "MSG")
							{
								strValue = xList[i].Attributes["Value"].Value;
								break;
							}
						}
					}
				}
				else
				{
					// Example: strName ProfileName with strGroup OP gives
					// //Group[@Type='OP']//P[@Name='ProfileName'], the first such P at any depth
					// inside that group.
					XmlNode result = xDoc.SelectSingleNode("//Group[@Type='" + strGroup + "']//P["  + "@Name='" + strName + "']"); 

					if (result != null)
					{
						strValue = result.Attributes["Value"].Value;
					}
				}
            }
            catch (Exception e)
            {
                m_log.Error("Access XML file failed (" + Path.Combine(m_strCMRootFolder, PR_RECORD_FILENAME) + ")", e);
                strValue = "";
            }
            #region Trace
            m_log.Info("<== GetPR_XML_ValueByName(), strValue = " + strValue);
            #endregion
            return strValue;
        }
        /// <summary>
        /// Defaults to trial: if the license cannot be read or decoded, the product is reported as
        /// a trial version.
        /// </summary>
        private Boolean IsTrialVersion(string strProductName)
        {
            #region Trace
            m_log.Info("==> IsTrialVersion(), strProductName = " + strProductName);
            #endregion
            bool bResult = true;
            CS_PR_INFO PRInfo = new CS_PR_INFO();
            if (GetPRInformation(strProductName, ref PRInfo) == PR_SUCCESS)
            {
                bResult = PRInfo.bIsTrialVersion;
            }
            #region Trace
            m_log.Info("<== IsTrialVersion(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Gets the license state. It reads the profile bytes, turns them into an uppercase hex
        /// string, and hands that to a new TmPRWrapper instance for decoding.
        /// </summary>
        private TmPRWrapper.PR_STATE_LF GetLicenseStatus(string strName)
        {
            #region Trace
            m_log.Info("==> GetLicenseStatus(), strName = " + strName);
            #endregion
            TmPRWrapper PRWrapper = new TmPRWrapper();
            TmPRWrapper.PrLicenseProfile PrLic = new TmPRWrapper.PrLicenseProfile();

            GetLicenseFile(ref strName, ref PrLic);
           
            string strLicense = "";
            int i;

            // Two hex digits per byte. For example, bytes 0x0A and 0xFF become "0AFF", and an
            // 80-byte profile yields 160 characters.
            for (i = 0; i < PrLic.lic.Length; i++)
            {
                strLicense += string.Format("{0:X2}", PrLic.lic[i]);
            }
            // Decoding into PRWrapper comes first, because GetLicenseStatus reads the state from
            // that same instance afterwards.
            PRWrapper.DecomposeAC(strLicense);

            TmPRWrapper.PR_STATE_LF iState = PRWrapper.GetLicenseStatus();

            #region Trace
            m_log.Info("<== GetLicenseStatus(), PR_STATE = " + iState );
            #endregion
            return iState;
        }
        /// <summary>
        /// True only for PR_S_EXPIRED. A license still in its grace period reports
        /// PR_S_EXPIRED_WITH_INGRACE and so gives false here.
        /// </summary>
        private Boolean IsExpired(string strName)
        {
            #region Trace
            m_log.Info("==> IsExpired(), strName = " + strName );
            #endregion
            bool bResult = false;

            TmPRWrapper.PR_STATE_LF state = GetLicenseStatus(strName);
            if (state == TmPRWrapper.PR_STATE_LF.PR_S_EXPIRED)
            {
                bResult = true;
            }

            #region Trace
            m_log.Info("==> IsExpired(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// Asks TmPRWrapper for the days left on a product's license. iDays starts at 0, and a
        /// failing call is only logged. A caller therefore cannot tell a failure that left iDays
        /// untouched from a license with 0 days left.
        /// </summary>
        private int GetNumberOfDaysBeforeExpired(string strName)
        {
            #region Trace
            m_log.Info("==> GetNumberOfDaysBeforeExpired(), strName = " + strName);
            #endregion
            int iDays = 0;

            TmPRWrapper.PrLicenseProfile licenseProfile = new TmPRWrapper.PrLicenseProfile();

            GetLicenseFile(ref strName, ref licenseProfile);

            int iRetCode = TmPRWrapper.PR_getNumberOfDaysBeforeExpired(ref licenseProfile, ref iDays);
            if (iRetCode != PR_SUCCESS)
            {
                m_log.Info("PR_getNumberOfDaysBeforeExpired failed, return 0 day (Code:"+iRetCode+")");
            }

            #region Trace
            m_log.Info("<== GetNumberOfDaysBeforeExpired(), iDays = " + iDays);
            #endregion
            return iDays;
        }
        /// <summary>
        /// True when PRRecord.xml has a Group element whose Type equals strName. A file that cannot
        /// be loaded or parsed gives false.
        /// </summary>
        private Boolean IsGroupExistInPRXML(string strName)
        {
            #region Trace
            m_log.Info("==> IsGroupExistInPRXML(), strName = " + strName);
            #endregion
            bool bResult = false;

            try
            {
                XmlDocument xDocReg = new XmlDocument();
                xDocReg.Load(Path.Combine(m_strCMRootFolder, PR_RECORD_FILENAME));

                XmlNode globalNode = xDocReg.SelectSingleNode("//Group[@Type='" + strName + "']");
                bResult = (globalNode != null) ? true : false;
            }
            catch (Exception e)
            {
               m_log.Error("Access or parse XML file failed", e);
            }
            #region Trace
            m_log.Info("<== IsGroupExistInPRXML(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        /// <summary>
        /// An add-on is activated only when its Group exists in PRRecord.xml, its profile file
        /// reads, and its stored activation code matches the add-on. &amp;&amp; stops at the first
        /// failing check, so later checks skip their file reads. APP_TYPE.ID_CM is not handled and
        /// returns false.
        /// </summary>
        private Boolean IsAppActivated(APP_TYPE iWhichApp)
        {
            #region Trace
            m_log.Info("==> IsAppActivated(), iWhichApp = " + iWhichApp);
            #endregion
            bool bResult = false;

            if (iWhichApp == APP_TYPE.ID_OPS)
            {
                bResult = IsGroupExistInPRXML(ID_PR_OPS_PRODUCT_CODE) && IsLicenseFileExist(ID_PR_OPS_PRODUCT_CODE) && IsLicenseFileCorrect(ID_PR_OPS_PRODUCT_CODE);
            }
            else if (iWhichApp == APP_TYPE.ID_DCS)
            {
                bResult = IsGroupExistInPRXML(ID_PR_DCS_PRODUCT_CODE) && IsLicenseFileExist(ID_PR_DCS_PRODUCT_CODE) && IsLicenseFileCorrect(ID_PR_DCS_PRODUCT_CODE);
            }
            else if (iWhichApp == APP_TYPE.ID_VAS)
            {
                bResult = IsGroupExistInPRXML(ID_PR_VAS_PRODUCT_CODE) && IsLicenseFileExist(ID_PR_VAS_PRODUCT_CODE) && IsLicenseFileCorrect(ID_PR_VAS_PRODUCT_CODE);
            }
            else
            {
                m_log.Info("Incorrect APP_TYPE!");
            }

            #region Trace
            m_log.Info("<== IsAppActivated(), bResult = " + bResult);
            #endregion
            return bResult;
        }
        #endregion  
    }
}

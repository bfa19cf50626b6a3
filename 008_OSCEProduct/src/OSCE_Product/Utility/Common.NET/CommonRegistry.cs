/*
 * Reads the install home directory from the local machine registry. GetCalledorInstallPath asks
 * getOSArchitecture which registry view applies, opens the matching key under LocalMachine and
 * returns its HomeDirectory value as text.
 */
using System;
using Microsoft.Win32;


namespace AlmeZo.CALLEDOR.Utilities
{
    // Get CM Installation path
    public class CommonRegistry
    {
        //CM Registry Key Value
        private static string CALLEDOR_Key = "SOFTWARE\\AlmeZo\\TVCS";
        private static string CALLEDOR_Key64= "SOFTWARE\\Wow6432Node\\AlmeZo\\TVCS";
        private static string CALLEDOR_Value_InstallPath = "HomeDirectory";

        public static string GetCalledorInstallPath()
        {
            Microsoft.Win32.RegistryKey machinelocalkey = Microsoft.Win32.Registry.LocalMachine;
            // A machine PROCESSOR_ARCHITECTURE starting with x86 selects the plain key; any other
            // value selects the Wow6432Node key.
            string sCALLEDORKey = (CommonRegistry.getOSArchitecture() == ProcessorArchitecture.x86) ? CALLEDOR_Key : CALLEDOR_Key64;

            // A missing key or value yields null here, so the next call throws.
            Microsoft.Win32.RegistryKey tmcmkey = machinelocalkey.OpenSubKey(sCALLEDORKey);
            object objHomeFolder = tmcmkey.GetValue(CALLEDOR_Value_InstallPath);
            return objHomeFolder.ToString();
        }
        #region private methods
        enum ProcessorArchitecture { x86, x64 }

        private static string ENV_ProcessorArcitecture = "PROCESSOR_ARCHITECTURE";
        private static string X86_StringPattern = "x86";
        private static ProcessorArchitecture getOSArchitecture()
        {
            string machine = System.Environment.GetEnvironmentVariable(ENV_ProcessorArcitecture, EnvironmentVariableTarget.Machine);
            // Only the first three characters are compared, ignoring case: "X86" gives x86 and
            // "AMD64" gives x64. An unset or empty variable also gives x86.
            if (!String.IsNullOrEmpty(machine) && string.Compare(machine, 0, X86_StringPattern, 0, X86_StringPattern.Length, true) != 0)
                return ProcessorArchitecture.x64;
            return ProcessorArchitecture.x86;
        }
        #endregion
    }
}

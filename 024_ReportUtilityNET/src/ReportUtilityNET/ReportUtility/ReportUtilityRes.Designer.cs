 namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard {
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class UtilityRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal UtilityRes() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard.UtilityRes", typeof(UtilityRes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string BarUnit {
            get {
                return ResourceManager.GetString("BarUnit", resourceCulture);
            }
        }
        
        internal static string CopyOf1 {
            get {
                return ResourceManager.GetString("CopyOf1", resourceCulture);
            }
        }
        
        internal static string CopyOf2 {
            get {
                return ResourceManager.GetString("CopyOf2", resourceCulture);
            }
        }
        
        internal static string DatePattern {
            get {
                return ResourceManager.GetString("DatePattern", resourceCulture);
            }
        }
        
        internal static string DateTimePattern {
            get {
                return ResourceManager.GetString("DateTimePattern", resourceCulture);
            }
        }
        
        internal static string DynamicTableUnit {
            get {
                return ResourceManager.GetString("DynamicTableUnit", resourceCulture);
            }
        }
        
        internal static string LegendFont {
            get {
                return ResourceManager.GetString("LegendFont", resourceCulture);
            }
        }
        
        internal static string LineUnit {
            get {
                return ResourceManager.GetString("LineUnit", resourceCulture);
            }
        }
        
        internal static string PieUnit {
            get {
                return ResourceManager.GetString("PieUnit", resourceCulture);
            }
        }
        
        internal static string Size_Byte {
            get {
                return ResourceManager.GetString("Size_Byte", resourceCulture);
            }
        }
        
        internal static string Size_KB {
            get {
                return ResourceManager.GetString("Size_KB", resourceCulture);
            }
        }
        
        internal static string Size_MB {
            get {
                return ResourceManager.GetString("Size_MB", resourceCulture);
            }
        }
        
        internal static string StaticTextUnit {
            get {
                return ResourceManager.GetString("StaticTextUnit", resourceCulture);
            }
        }
        
        internal static string TitleFont {
            get {
                return ResourceManager.GetString("TitleFont", resourceCulture);
            }
        }
    }
}

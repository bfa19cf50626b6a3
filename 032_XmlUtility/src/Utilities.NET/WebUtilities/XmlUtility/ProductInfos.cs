/*
 * Classes that XmlSerializer fills from the product profile file: products, each product's
 * versions per language, and each version's command and setting items. Every XML attribute is read
 * as a string and nothing is converted, so numbers and flags such as MenuOrder or LanguageNeutral
 * stay in text form.
 */
using System.Xml.Serialization;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    // The product profile file as XmlSerializer reads it (ProductProfileXmlWrapper.LoadFromFile):
    // <ProductInfos>
    //   <ProductInfo Type=".." Category="..">
    //     <ProductVersionInfo Language=".." MenuVersion=".." TargetVersion="..">
    //       <CommandInfo><CommandItem Command=".." Category=".." UIModule=".." .../></CommandInfo>
    //       <ConfigurationInfo><SettingItem DataID=".." StrID=".." .../></ConfigurationInfo>

    [XmlRoot("ProductInfos")]
    public class ProductInfos
    {
        /// <summary>
        /// The field is typed as object[] but mapped to a single element type, so every entry is a
        /// ProductInfosProductInfo.
        /// </summary>
        [XmlElement("ProductInfo", typeof(ProductInfosProductInfo))]
        public object[] Items;
    }

    public class ProductInfosProductInfo
    {
        [XmlAttribute] public string Type;
        [XmlAttribute] public string Category;
        [XmlElement("ProductVersionInfo")] public ProductInfosProductInfoProductVersionInfo[] ProductVersionInfo;
    }

    public class ProductInfosProductInfoProductVersionInfo
    {
        [XmlAttribute] public string Language;
        /// <summary>
        /// Properties and fields serialize alike here; both become attributes.
        /// </summary>
        [XmlAttribute] public string MenuVersion { get; set; }
        [XmlAttribute] public string TargetVersion { get; set; }
        /// <summary>
        /// XmlArrayItem makes CommandInfo and ConfigurationInfo wrapper elements around their
        /// items; when a wrapper is absent, the array stays null.
        /// </summary>
        [XmlArrayItem("CommandItem")] public CommandItem[] CommandInfo;
        [XmlArrayItem("SettingItem")] public SettingItem[] ConfigurationInfo;
    }

    public class CommandItem
    {
        [XmlAttribute] public string Command;
        [XmlAttribute] public string AccessPrivilege;
        [XmlAttribute] public string Category;
        [XmlAttribute] public string CCGIAlias;
        [XmlAttribute] public string CommandLevel;
        [XmlAttribute] public string GroupSetting;
        [XmlAttribute] public string MenuOrder;
        [XmlAttribute] public string Page;
        [XmlAttribute] public string SystemCommand;
        [XmlAttribute] public string UIModule;
        /// <summary>
        /// Unlike the other attributes, which stay null when absent, Language defaults to the empty
        /// string.
        /// </summary>
        [XmlAttribute("Language")] public string languageField = string.Empty;
    }

    public class SettingItem
    {
        [XmlAttribute] public string DataID;
        [XmlAttribute] public string StrID;
        [XmlAttribute] public string CmdID;
        [XmlAttribute] public string Version;
        [XmlAttribute] public string SupportToVersion;
        [XmlAttribute] public string LanguageNeutral;
    }
}

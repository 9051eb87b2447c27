using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Ixdevia.Enterprise.OnlinePatch.Application;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchTypeCodeContract;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  /// Serialised as xml in the designated installation logs file.
  /// </summary>
  [XmlRoot(Namespace = "", IsNullable = false)]
  public class InstallationLogs
  {
    /// <summary>
    /// Creates a new instance of InstallationLogs, with a blank list.
    /// Used by the Xml serialiser.
    /// </summary>
    public InstallationLogs()
    {
      // Starts empty so a file with no Patches element still deserialises to a usable list rather
      // than null.
      Patches = new List<InstallationLogsPatch>();
    }

    [XmlArray("Patches")]
    [XmlArrayItem("Patch")]
    public List<InstallationLogsPatch> Patches { get; set; }
  }


  /// <summary>
  /// Object defining a patch serialised as part of InstallationLogs.
  /// </summary>
  public class InstallationLogsPatch
  {
    /// <summary>
    /// Gets or Sets the HotfixId of this patch.
    /// </summary>
    [XmlElement]
    public int PatchId { get; set; }

    /// <summary>
    ///   Gets or sets the string representation of the patch type.
    /// </summary>
    [XmlElement("PatchType")]
    public string PatchTypeString { get; set; }

    /// <summary>
    ///   Sets the string representation of the patch type from the legacy misspelt element.
    /// </summary>
    [XmlElement("PacthType")]
    public string LegacyPatchType {
      // Always reads null so the serialiser never writes the misspelt element back; it exists only
      // to read older files.
      get { return null; }
      // Reading an old "PacthType" element fills the same field as "PatchType"; if both are
      // present, whichever comes later in the file wins.
      set { PatchTypeString = value; }
    }

    /// <summary>
    ///   Gets or sets the string representations of the SupportedProduct this patch is for.
    /// </summary>
    [XmlElement("Product")]
    public string ProductString { get; set; }

    /// <summary>
    ///   Gets or sets the filename of the patch.
    /// </summary>
    [XmlElement]
    public string PatchFileName { get; set; }

    /// <summary>
    ///   Gets or sets the string representations of the date and time when this patch was installed.
    /// </summary>
    [XmlElement("InstallationUtcDateTime")]
    public string InstallDateString { get; set; }

    /// <summary>
    ///   Gets or sets the patch type
    /// </summary>
    [XmlIgnore]
    public PatchTypeCodeContract PatchType {
      // Empty or unrecognised text maps to None instead of throwing, so one bad entry cannot break
      // loading the whole log.
      get {
        if (String.IsNullOrEmpty(PatchTypeString))
          return PatchTypeCodeContract.None;
        try {
          // Case-insensitive, so "hotfix" and "Hotfix" parse the same; numeric text also parses,
          // even outside the defined values.
          return (PatchTypeCodeContract)
            Enum.Parse(typeof(PatchTypeCodeContract), PatchTypeString, true);
        } catch (ArgumentException) {
          return PatchTypeCodeContract.None;
        }
      }
      set { PatchTypeString = value.ToString(); }
    }


    /// <summary>
    ///   Gets or sets the product this patch is for.
    /// </summary>
    [XmlIgnore]
    public SupportedProduct Product {
      // Same fallback pattern as PatchType: missing or unknown text reads as Unsupported.
      get {
        if (String.IsNullOrEmpty(ProductString))
          return SupportedProduct.SENTINEL;
        try {
          return (SupportedProduct)Enum.Parse(typeof(SupportedProduct), ProductString, true);
        } catch (ArgumentException) {
          return SupportedProduct.SENTINEL;
        }
      }
      set { ProductString = value.ToString(); }
    }

    /// <summary>
    ///   Gets or sets the UTC date and time of when this patch was installed.
    /// </summary>
    [XmlIgnore]
    public DateTime InstallationUtcDateTime {
      // Parsing and formatting are delegated to XmlUtil so the stored text keeps one format across
      // reads and writes.
      get { return XmlUtil.ParseDateTime(InstallDateString); }
      set { InstallDateString = XmlUtil.FormatDateTime(value); }
    }
    
  }
}

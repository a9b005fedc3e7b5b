using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using PixTools;
using Renrilio.Torravo.SecurityWarning;

namespace Renrilio.Torravo.WebToolkit
{
  /// <summary>
  /// Process-wide singleton holding the application license and the scanner licenses read from
  /// *.ccl files.
  /// </summary>
  public class CCL
  {
    static string pixtran = "pixtran";

    static object syncRoot = new object();

    const int LicenseFileMaxLength = 1024;

    const int LicenseMaxLength = 260;

    /// <summary>
    /// Option flags are bit masks tested against the value returned by Test; the application option
    /// is zero and needs only a non-negative result.
    /// </summary>
    const uint ApplicationOnlyOption = 0;

    const uint ScannerOption = 1;

    const uint IpReaderOption = 2;

    const uint All1DBarcodesOption = 4;

    const uint All2DBarcodesOption = 8;

    static volatile CCL instance;

    KeyValuePair<string, string> applicationLicense;

    /// <summary>
    /// Keyed by scanner model, case-insensitively; the first valid license seen for a model wins.
    /// </summary>
    Dictionary<string, string> scannerLicenses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Constructs a CCL object
    /// </summary>
    private CCL()
    {
      Refresh();
    }

    /// <summary>
    /// gets the instance of the class
    /// </summary>
    public static CCL Instance
    {
      get
      {
        // Double-checked locking; the field is volatile so other threads see the fully built
        // instance.
        if (instance == null)
        {
          lock (syncRoot)
          {
            if (instance == null)
            {
              instance = new CCL();
            }
          }
        }

        return instance;
      }
    }

    /// <summary>
    /// returns the current application license, without checking for validity
    /// </summary>
    public License License
    {
      get
      {
        License result = License.None;
        // Checked from the widest option down, so the strongest matching license is reported.
        if (Verify2DBarcodesLicense(ApplicationLicense))
        {
          result = License.All2Dbarcodes;
        }
        else if (Verify1DBarcodesLicense(ApplicationLicense))
        {
          result = License.All1Dbarcodes;
        }
        else if (VerifyIpLicense(ApplicationLicense))
        {
          result = License.IP;
        }
        else if (VerifyApplicationLicense(ApplicationLicense))
        {
          result = License.Application;
        }

        WebToolkitTracer.TraceInformation("Application license: {0}", result);

        return result;
      }
    }

    /// <summary>
    /// returns the current application name
    /// </summary>
    public string ApplicationName
    {
      get
      {
        return this.applicationLicense.Key;
      }
    }

    /// <summary>
    /// returns the current application license key
    /// </summary>
    public string ApplicationLicense
    {
      get
      {
        return this.applicationLicense.Value;
      }
    }

    /// <summary>
    /// Checks whether or not the current application license is valid
    /// </summary>
    /// <returns>true if the application license is valid, false otherwise</returns>
    public bool ValidApplicationLicense { get; set; }

    /// <summary>
    /// Checks whether or not the current license is valid
    /// </summary>
    /// <returns>true if either the application or a scanner license is valid, false otherwise</returns>
    public bool ValidBaseLicense
    {
      get
      {
        // Any scanner license loaded counts, even without a valid application license.
        return this.GetLicensedScanners().Length > 0 || this.ValidApplicationLicense;
      }
    }

    /// <summary>
    /// Checks whether or not the current license allows reading incoming packages
    /// </summary>
    /// <returns>true if an IP license was found, false otherwise</returns>
    public bool ValidIpLicense { get; set; }

    /// <summary>
    /// Checks whether or not the current license allows reading 1D barcodes
    /// </summary>
    /// <returns>true if a 1D barcode license or all barcodes license was found, false otherwise</returns>
    public bool Valid1DLicense { get; set; }

    /// <summary>
    /// Checks whether or not the current license allows reading all barcodes (2D barcodes included)
    /// </summary>
    /// <returns>true if an all barcodes license was found, false otherwise</returns>
    public bool ValidAllBarcodes { get; set; }

    /// <summary>
    /// Sets the application license
    /// </summary>
    /// <param name="application">The application name</param>
    /// <param name="license">The application license key</param>
    public void SetApplicationLicense(string application, string license)
    {
      this.applicationLicense = new KeyValuePair<string, string>(application, license);

      var validLicense = VerifyApplicationLicense(license);

      // All flags are reset first so a previous license cannot leave a feature enabled.
      this.ValidApplicationLicense = false;
      this.ValidIpLicense = false;
      this.ValidAllBarcodes = false;
      this.Valid1DLicense = false;

      // A key that also passes as a scanner license does not count as an application license.
      this.ValidApplicationLicense = validLicense && !VerifyScannerLicense(applicationLicense.Value);
      this.ValidIpLicense = (validLicense && VerifyIpLicense(applicationLicense.Value)) || this.ValidIpFromScannersLicenses();

      // Barcode features are only granted on top of an IP license, from the application key or any
      // scanner key.
      if (ValidIpLicense)
      {
          this.ValidAllBarcodes = (validLicense && Verify2DBarcodesLicense(applicationLicense.Value)) || this.Valid2DBarcodesFromScannersLicenses();
          // An all-barcodes license also grants 1D barcodes.
          this.Valid1DLicense = (validLicense && Verify1DBarcodesLicense(applicationLicense.Value)) || this.Valid1DBarcodesFromScannersLicenses() || this.ValidAllBarcodes;
      }

      WebToolkitTracer.TraceInformation("App license: {0}, IP license: {1}, 1D Barcodes license: {2}, All barcodes: {3}", this.ValidApplicationLicense, this.ValidIpLicense, this.Valid1DLicense, this.ValidAllBarcodes);
    }

    /// <summary>
    /// Checks whether or not the current license to use the scanner of the given scanner model is valid
    /// </summary>
    /// <param name="scannerModel">The scanner model name</param>
    /// <returns>true if a valid license for the given scanner model was found, false otherwise</returns>
    public bool ValidLicenseForScanner(string scannerModel)
    {
      string _foundLicense;

      // The stored key is verified again on each call rather than trusted from load time.
      if (this.scannerLicenses.TryGetValue(scannerModel, out _foundLicense) && CCL.VerifyScannerLicense(this.scannerLicenses[scannerModel]))
        return true;
      else
        return false;
    }

    /// <summary>
    /// Returns an array of the models names of the scanners currently licensed
    /// </summary>
    /// <returns>an array of scanner model names</returns>
    public string[] GetLicensedScanners()
    {
      return this.scannerLicenses.Keys.ToArray();
    }

    /// <summary>
    /// refreshes the information about licenses from the scanner license files
    /// </summary>
    public void Refresh()
    {
      // Searches the pixtran folder beside the system folder (none where the system folder is unknown,
      // as under Mono), the registered PixTools folder when
      // different, then the assembly folder; earlier folders win per model.
      this.scannerLicenses.Clear();
      var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
      var pixtranDir1 = systemDir == "" ? "" : Path.Combine(Directory.GetParent(systemDir).FullName, pixtran);
      if (pixtranDir1 != "")
        CollectLicenseFiles(pixtranDir1);

      // sanity check
      if (!pixtranDir1.Equals(PixRegister.PixtranDir, StringComparison.CurrentCultureIgnoreCase))
      {
        CollectLicenseFiles(PixRegister.PixtranDir);
      }
      CollectLicenseFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

      foreach (var license in this.scannerLicenses)
      {
        WebToolkitTracer.TraceInformation("Scanner model: {0}", license.Key);
      }
    }

    [DllImport("OleH.dll", EntryPoint = "Test")]
    static extern Int32 Test([MarshalAs(UnmanagedType.LPStr)]String strText);

    static bool VerifyApplicationLicense(string licenseKey)
    {
      return VerifyLicense(licenseKey, ApplicationOnlyOption);
    }

    static bool VerifyIpLicense(string licenseKey)
    {
      return VerifyLicense(licenseKey, IpReaderOption);
    }

    static bool Verify1DBarcodesLicense(string licenseKey)
    {
        return VerifyLicense(licenseKey, All1DBarcodesOption);
    }

    static bool Verify2DBarcodesLicense(string licenseKey)
    {
        return VerifyLicense(licenseKey, All2DBarcodesOption);
    }

    static bool VerifyLicense(string license, uint licenseParam)
    {
      bool result = false;
      // Null, empty or over-length keys fail without calling the native check.
      if (!string.IsNullOrEmpty(license))
      {
        // OLEH can return E_INVALIDARG

        if (license.Length > LicenseMaxLength)
        {
          return result;
        }

        int possibleErrorOrValue = Test(license);
        // A negative result is an error code from the native check, never a set of option bits.
        if (possibleErrorOrValue >= 0)
        {
          if (licenseParam == ApplicationOnlyOption)
          {
            result = true;
          }
          else if ((possibleErrorOrValue & licenseParam) == licenseParam)
          {
            result = true;
          }
        }
      }

      return result;
    }

    public static bool VerifyScannerLicense(string scannerLicenseKey)
    {
      return VerifyLicense(@scannerLicenseKey, ScannerOption);
    }

    bool ValidScannerLicenseOption(Func<string, bool> verifyLicense)
    {
      var valid = false;
      foreach (var _scannerLicense in this.scannerLicenses)
      {
        valid = verifyLicense(_scannerLicense.Value);
        if (valid)
        {
          break;
        }
      }

      return valid;
    }

    bool ValidIpFromScannersLicenses()
    {
      return ValidScannerLicenseOption(VerifyIpLicense);
    }

    bool Valid1DBarcodesFromScannersLicenses()
    {
        return ValidScannerLicenseOption(Verify1DBarcodesLicense);
    }

    bool Valid2DBarcodesFromScannersLicenses()
    {
        return ValidScannerLicenseOption(Verify2DBarcodesLicense);
    }

    /// <summary>
    /// The model name is everything before the last underscore; a key without one maps to the empty
    /// model name.
    /// </summary>
    string GetScannerName(string license)
    {
      var scannerName = string.Empty;
      int indx = license.LastIndexOf("_", StringComparison.InvariantCultureIgnoreCase);
      if (indx != -1)
      {
        scannerName = license.Substring(0, indx);
      }
      return scannerName;
    }

    void AddValidScannerLicense(string license)
    {
      if (VerifyScannerLicense(license))
      {
        string _scannerName = GetScannerName(license);
        string _foundLicense;

        if (!this.scannerLicenses.TryGetValue(_scannerName, out _foundLicense))
        {
          this.scannerLicenses[_scannerName] = license;
        }
      }
    }

    void CollectLicenses(string fileName)
    {
      using (var sr = new System.IO.StreamReader(fileName))
      {
        string line = sr.ReadToEnd();
        // Files at or above the size limit are skipped; CollectLicenseFiles already filters them,
        // this guards against growth between the two checks.
        if (line.Length > LicenseFileMaxLength)
          return;

        var licenses = line.Split(';');
        // All is used only as a loop; the lambda returns true so every entry is processed.
        licenses.All(val =>
        {
          this.AddValidScannerLicense(val);
          return true;
        });
      }
    }

    void CollectLicenseFiles(string folder)
    {
      string[] licenseFileNames = Directory.GetFiles(folder, "*.ccl").Where(fileName => new FileInfo(fileName).Length < LicenseFileMaxLength).ToArray();

      foreach (string fileName in licenseFileNames)
      {
        this.CollectLicenses(fileName);
      }
    }
  }
}

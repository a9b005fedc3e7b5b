namespace Renrilio.Torravo.SecurityWarning
{
    /// <summary>
    /// Widest feature set granted by the application license, as reported to the security warning.
    /// </summary>
    public enum License
    {
        None,
        Application,
        IP,
        All1Dbarcodes,
        All2Dbarcodes
    }
}

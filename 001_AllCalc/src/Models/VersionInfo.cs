namespace AllCalc.Models
{
    /// <summary>
    /// The server's version.json, such as {"version": "1.2.0"}.
    /// </summary>
    public class VersionInfo
    {
        public string version { get; set; }
    }
}

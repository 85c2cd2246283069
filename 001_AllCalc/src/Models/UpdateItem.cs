namespace AllCalc.Models
{
    /// <summary>
    /// An entry of the server's deploy/&lt;version&gt;/update.json, and of the update.json written
    /// for Updater.exe. Property names match the JSON keys.
    /// </summary>
    public class UpdateItem
    {
        /// <summary>
        /// Relative file name inside the program folder.
        /// </summary>
        public string n { get; set; }
        /// <summary>
        /// Download URL of the file.
        /// </summary>
        public string p { get; set; }
    }
}

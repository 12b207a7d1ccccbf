namespace BrideRen.Security
{
    /// <summary>
    /// One install of the program linked to one Discord server (realm). Realm is signed, so an
    /// unset or refused realm reads as zero or below.
    /// </summary>
    public class GuidRealm
    {
        public Guid Guid { get; set; }
        public long Realm { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// File name of the server's thumbnail, appended to the thumbnail base URL.
        /// </summary>
        public string ThumbFile { get; set; } = string.Empty;
    }
}

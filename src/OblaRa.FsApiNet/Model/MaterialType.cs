namespace OblaRa.FsApiNet.Model
{
    /// <summary>
    /// List of material types that affect the spot profile extraction
    /// </summary>
    public enum MaterialType
    {
        /// <summary>
        /// Opaque material types, e.g. PCB, solder paste etc.
        /// </summary>
        Opaque,
        /// <summary>
        /// Mirror like material type, e.g. touch glass
        /// </summary>
        Mirror,
        /// <summary>
        /// Transparent material types, e.g. die attach film
        /// </summary>
        Transparent
    }
}

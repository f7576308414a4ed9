namespace OblaRa.FsApiNet.Model
{
    /// <summary>
    /// List of sorting criterion for filtering of the image data
    /// </summary>
    public enum SortingOrder
    {
        /// <summary>
        /// Sort data points from top to bottom from the FOV
        /// </summary>
        FromTopToBottom,
        /// <summary>
        /// Sort data points from bottom to top from the FOV
        /// </summary>
        FromBottomToTop,
        /// <summary>
        /// Sort data points from max intensity to lower intensity
        /// </summary>
        FromMaxIntensityToLower,
        /// <summary>
        /// Sort data points from max intensity to lower intensity and consider topmost point as valid when multiple range points share the same maximum intensity (Default)
        /// </summary>
        FromMaxIntensityToLowerAndTopToBottom
    }
}

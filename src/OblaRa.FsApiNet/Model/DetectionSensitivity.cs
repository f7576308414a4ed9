namespace OblaRa.FsApiNet.Model
{
    /// <summary>
    /// Defines the detection sensitivity level of the sensor
    /// </summary>
    public enum DetectionSensitivity
    {
        /// <summary>
        /// Best height accuracy, lowest dynamic range
        /// </summary>
        BestAccuracy,
        /// <summary>
        /// Reflections from more challenging surfaces / materials, highest dynamic range
        /// </summary>
        BestSensitivity
    }
}

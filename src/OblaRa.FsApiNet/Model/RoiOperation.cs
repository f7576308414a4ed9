namespace OblaRa.FsApiNet.Model
{
    /// <summary>
    /// List of supported ROI (region of interest) operation 
    /// </summary>
    public enum RoiOperation
    {
        /// <summary>
        /// Configures top edge of the Roi to achieve the set fps, bottom edge is free
        /// </summary>
        SetRoiForFps,
        /// <summary>
        /// Gets the set fps achievable with the configured Roi
        /// </summary>
        GetRoiForFps,
        /// <summary>
        /// Configures the roi height for a set fps
        /// </summary>
        SetFpsForRoi,
        /// <summary>
        /// Configures the fps for the given roi
        /// </summary>
        GetFpsForRoi,
        /// <summary>
        /// Gets the ROI offset to center the ROI horizontally at edge offset 0
        /// </summary>
        GetRoiOffsetZero,
        /// <summary>
        /// Gets the ROI offset to center the ROI horizontally at center
        /// </summary>
        GetRoiOffsetCentered,
        /// <summary>
        /// Set the ROI in centered horizontal mode: Roi Top and Bottom are symmetrically distributed with respect to the Sensor Height center, the offset is automatically set
        /// to 0. Sets also the camera FPS based on the input roi height
        /// </summary>
        SetRoiForFpsCentered,
        /// <summary>
        /// Set the ShutterTime to the minimum allowed in the current frequency mode.
        /// Calculate the max instantaneous fps achievable with the calculated ROI, given the current frequency mode
        /// Found the ShutterTime that is able to accomodate the sum of the minimum LED shutter time plus the Pulse Width set for the requested fps.
        /// If no suitable value is found, take the minimum LED shutter time allowed
        /// </summary>
        GetFpsForHeight,
        /// <summary>
        /// Get led pulse width for capture rate
        /// </summary>
        GetLedPulseForFps
    }
}

namespace OblaRa.FsApiNet.Model
{
    /// <summary>
    /// Status codes emitted by the camera API
    /// </summary>
    public enum CameraStatusCode
    {
        /// <summary>
        /// Call is successful
        /// </summary>
        Ok,
        /// <summary>
        /// Instantiate failed
        /// </summary>
        InstantionFailed,
        /// <summary>
        /// Camera is not connected
        /// </summary>
        NotConnected,
        /// <summary>
        /// Image reception not instantiated
        /// </summary>
        ImageReceptionNotInstantiated,
        /// <summary>
        /// Obtaining the image failed
        /// </summary>
        GetImageFailed,
        /// <summary>
        /// Starting to capture images failed
        /// </summary>
        StartGrabbingFailed,
        /// <summary>
        /// Stopping the capture of images failed
        /// </summary>
        StopGrabbingFailed,
        /// <summary>
        /// Get peaks failed
        /// </summary>
        GetPeaksFailed,
        /// <summary>
        /// Setting the frame grab call back function failed
        /// </summary>
        FailedToSetFrameGrabbedCallback,
        /// <summary>
        /// Setting a camera or recipe parameters failed
        /// </summary>
        SetParameterFailed,
        /// <summary>
        /// Parameter is not known by the camera
        /// </summary>
        UnknownParameter,
        /// <summary>
        /// Can not find the camera resource
        /// </summary>
        CameraNotFound,
        /// <summary>
        /// Can not find parameter in resources
        /// </summary>
        ParamNotFound,
        /// <summary>
        /// Can not find recipe in resources
        /// </summary>
        RecipeNotFound,
        /// <summary>
        /// Can not cast parameter to the given type
        /// </summary>
        ParamTypeInvalid,

        //////// Errors sent be the API
        /// <summary>
        /// API error: Loading a DLL failed
        /// </summary>
        CameraErrorLoadDllFailed,
        /// <summary>
        /// API error: File not found
        /// </summary>
        CameraErrorFileNotFound,
        /// <summary>
        /// API error: Invalid parameter value
        /// </summary>
        CameraErrorParamValueInvalid,
        /// <summary>
        /// API error: Sensor calibration file is not set
        /// </summary>
        CameraErrorSensorCalibrationFileNotSet,
        /// <summary>
        /// API error: Number filter coefficients is not multiple of 4
        /// </summary>
        CameraErrorInvalidFirLength,
        /// <summary>
        /// API error: Sensor type does not support the calling convention
        /// </summary>
        CameraErrorHwNotSupported,
        /// <summary>
        /// API error: API library is already loaded
        /// </summary>
        CameraErrorApiAlreadyLoaded,
        /// <summary>
        /// API error: Missing library file or dependency
        /// </summary>
        CameraErrorMissingLibraryFiles,
        /// <summary>
        /// API error: Invalid calibration file
        /// </summary>
        CameraErrorInvalidCalibrationFile,

        // Flasher client codes
        /// <summary>
        /// API error: Data length exceeded
        /// </summary>
        CameraErrorFlashDataLengthExceeded,
        /// <summary>
        /// API error: Failure to store the parameter set to flash
        /// </summary>
        CameraErrorFlashWrite,
        /// <summary>
        /// API error: Failure to changing of parameter of interest
        /// </summary>
        CameraErrorFlashWriteFinish,
        /// <summary>
        /// API error: Failure to restore a parameter set from flash
        /// </summary>
        CameraErrorFlashRead,
        /// <summary>
        /// API error: Failure to stored the parameter of interest in the api configuration file
        /// </summary>
        CameraErrorFileWrite,
        /// <summary>
        /// API error: Failure, flash didn't initialized.
        /// </summary>
        CameraErrorUninitializedFlash,
        /// <summary>
        /// API error: Failure, trying to change parameter that does not supported in current hw / configuration.
        /// </summary>
        CameraErrorParameterReadOnly,
        /// <summary>
        /// Selftest error: grabbing image fails 
        /// </summary>
        CameraErrorSelftestGrabbingFailed,
        /// <summary>
        /// Error accessing Symphony license
        /// </summary>
        CameraErrorNoLicense,
        /// <summary>
        /// Error trying to use a calibration file which does not contain calibration attributes
        /// </summary>
        CameraErrorCalibFileAttributeNotFound,
        /// <summary>
        /// Error trying to use a calibration file with invalid attributes
        /// </summary>
        CameraErrorCalibFileAttributeInvalid,
        /// <summary>
        /// Invalid software version
        /// </summary>
        CameraErrorInvalidSoftwareVersion,
        /// <summary>
        /// Firmware not supporting the call
        /// </summary>
        CameraErrorFirmwareNotSupporting,
        /// <summary>
        /// Unknown error received from the host
        /// </summary>
        CameraErrorUnknown = 100,
    }
}

/*
 * Wraps a native sensor library in one managed class. Public methods forward to DllImport entry
 * points and cast their Int32 results to CameraStatusCode, reading text through StringBuilder
 * buffers and values through pointers or out parameters. For data delivery, a Set…Callback method
 * stores the caller's delegate and a private unmanaged handler in per-camera dictionaries, then
 * registers the handler natively. When the native side calls back, the handler copies pointers
 * into managed arrays, lists or headers, finds the caller's delegate by camera id (plus layer for
 * line and batch data) and invokes it, swallowing its exceptions. Static helpers rasterise peaks
 * or points and test header bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaRa.FsApiNet.Model
{
    // ReSharper disable once InconsistentNaming
    public class FsApi
    {
        #region public types ////////////////////////////////////////////////////

        /// <summary>
        /// Flags for Header.EnabledFields. Each one is a single bit, so they combine with | and are
        /// tested with IsBitSet.
        /// </summary>
        public class Bit
        {
            /// <summary>
            /// Value 1. Example: an EnabledFields of 5 (binary 101) has this bit and Location set,
            /// but not PulseWidth.
            /// </summary>
            public const UInt64 InputState = 1 << 0;
            public const UInt64 PulseWidth = 1 << 1;
            public const UInt64 Location   = 1 << 2;
        }

        /// <summary>
        /// One measured point as delivered by the profile and point cloud callbacks. The handlers
        /// read arrays of this struct straight from native memory, so its field order and types
        /// form part of the native contract.
        /// </summary>
        [Serializable]
        public struct Point
        {
            public float X;
            public float Y;
            public float Intensity;
            /// <summary>
            /// An enum field, stored as a 32-bit int since InterleavePhase declares no other
            /// underlying type.
            /// </summary>
            public InterleavePhase InterleavePhase;
        }

        public enum InterleavePhase
        {
            Long, Short
        }

        /// <summary>
        /// Per-image metadata read from native memory at fixed byte offsets. With the offsets shown
        /// the struct spans 40 bytes, with unused padding at bytes 12–15 and 29–31.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Header
        {
            /// <summary>
            /// Bit mask telling which optional fields below carry data. The Bit constants name the
            /// bits; test them with IsBitSet before relying on InputState, PulseWidth or Location.
            /// </summary>
            [FieldOffset(0)] public UInt64 EnabledFields;
            [FieldOffset(8)] public UInt32 ReceptionQueueSize;
            /// <summary>
            /// ReceptionFrequency and TimeStamp share offset 16. They are the same eight bytes,
            /// read either as a double or as an unsigned integer, so writing one changes the other.
            /// </summary>
            [FieldOffset(16)] public double ReceptionFrequency;
            [FieldOffset(16)] public UInt64 TimeStamp;
            [FieldOffset(24)] public UInt32 Index;
            [FieldOffset(28)] public byte InputState;
            [FieldOffset(32)] public float PulseWidth;
            [FieldOffset(36)] public Int32 Location;
        }


        /// <summary>
        /// Legacy image delegate that receives the bytes and the reception frequency but no header.
        /// </summary>
        [System.Obsolete("Replaced by RawImageCallback")]
        public delegate void FrameGrabberCallback(byte[] image, int bytes, double receptionFreq);

        [System.Obsolete("Replaced by ProfileCallback")]
        public delegate void PointCloudCallback(IList<Point> pointCloud, int pointCloudsLeftInQueue, double receptionFreq, uint imageIndex);

        [System.Obsolete("Replaced by ProfileCallback")]
        public delegate void PeakGrabberCallback(IList<Peak> peaks, int peaksLeftInQueue, double receptionFreq, uint imageIndex);

        /// <summary>
        /// Receives a managed copy of the image. bytes always equals image.Length, because the
        /// handler sizes the array from that same count.
        /// </summary>
        public delegate void RawImageCallback(byte[] image, int bytes, Header header);

        /// <summary>
        /// Receives only points whose Intensity is above zero, so the list can be shorter than the
        /// native point count.
        /// </summary>
        public delegate void ProfileCallback(IList<Point> profile, Header header);

        /// <summary>
        /// zValues and intensityValues hold lineLength elements each. These arrays are copied
        /// as-is, with no filtering of values.
        /// </summary>
        public delegate void LineCallback(int layerId, float[] zValues, float[] intensityValues, int lineLength, double xStep, Header header);

        /// <summary>
        /// Both float arrays hold lineLength * batchLength elements, and lineHeaders has
        /// batchLength entries.
        /// </summary>
        public delegate void BatchCallback(int layerId, float[] zValues, float[] intensityValues, int lineLength, int batchLength, double xStep, IList<Header> lineHeaders);

        public const float NoMeasurement = 9.999999e6f;

        /// <summary>
        /// Filled by the native call in FieldCalibrationStart through a ref parameter. The
        /// ByValArray fields are marshalled inline as fixed-length arrays, so their SizeConst
        /// values must stay in step with the native struct.
        /// </summary>
        [Serializable]
        public struct FieldCalibrationResults
        {
            public double averageStd;
            public double maximumStd;
            public double minimumStd;
            public double averageIntensity;
            public double usedPulseLength;
            public UInt64 calibrationBlock;
            public double averageAbsoluteDeviation;
            public double maximumAbsoluteDeviation;

            /// <summary>
            /// Five slots, the same cap of five that FieldCalibrationStart applies to the expected
            /// groove heights it sends.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public double[] grooveMeasurements;
            public UInt64 numOfGrooveMeasurements;
            public double calculatedGrooveCorrection;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
            public double[] profileZValues;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
            public double[] profileStdDevValues;
        };

        /// <summary>
        /// Passed as an array to DynamicSensorCtrlParameters. Both constructors assign every field,
        /// as a struct constructor must.
        /// </summary>
        [Serializable]
        public struct DynSensorControl {
            public Int32 DynCtrlLocation;
            public Int32 DynCtrlHeight;
            public Int32 DynCtrlOffset;
            public float DynCtrlPulseWidth;
            public Int32 DynCtrlThreshold;

            /// <summary>
            /// When the caller gives no threshold, this constructor fills DynCtrlThreshold with
            /// UInt16.MaxValue, 65535.
            /// </summary>
            public DynSensorControl(Int32 setLocation, Int32 setHeight, Int32 setOffset, float setPulseWidth) {
                this.DynCtrlLocation = setLocation;
                this.DynCtrlHeight = setHeight;
                this.DynCtrlOffset = setOffset;
                this.DynCtrlPulseWidth = setPulseWidth;
                this.DynCtrlThreshold = UInt16.MaxValue;
            }
            public DynSensorControl(Int32 setLocation, Int32 setHeight, Int32 setOffset, float setPulseWidth, Int32 setThreshold) {
                this.DynCtrlLocation = setLocation;
                this.DynCtrlHeight = setHeight;
                this.DynCtrlOffset = setOffset;
                this.DynCtrlPulseWidth = setPulseWidth;
                this.DynCtrlThreshold = setThreshold;
            }
        }

        #endregion

        #region private types ///////////////////////////////////////////////////

            /// <summary>
            /// Unlike Point, Peak carries X as a whole int. ConvertPeakDataToImage uses that int
            /// directly as a column index.
            /// </summary>
            [Serializable]
        public struct Peak
        {
            public int X;
            public float Y;
            public float Intensity;
            public InterleavePhase InterleavePhase;
        }

        /// <summary>
        /// Native-callable signatures using Cdecl. Each private handler method below has the
        /// matching shape, and delegate instances of these types are what gets marshalled as
        /// function pointers to the native setters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [System.Obsolete("Replaced by RawImageUnManagedCallback")]
        unsafe private delegate void FrameGrabberUnManagedCallback(string cameraId, byte* image, int* bytes, double* receptionFreq);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe private delegate void RawImageUnManagedCallback(string cameraId, byte* image, int* bytes, Header* header);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [System.Obsolete("Replaced by ProfileUnmanagedCallback")]
        unsafe private delegate void PointCloudUnmanagedCallback(string cameraId, Point* points, int* pointCount, int* pointsLeftInQueue, double* receptionFreq, uint* imageIndex);
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [System.Obsolete("Replaced by ProfileUnmanagedCallback")]
        unsafe private delegate void PeakGrabberUnmanagedCallback(string cameraId, Peak* peaks, int* peakCount, int* peaksLeftInQueue , double* receptionFreq, uint* imageIndex);
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe private delegate void ProfileUnmanagedCallback(string cameraId, Point* points, int* pointCount, Header* header);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe private delegate void LineUnmanagedCallback(string cameraId, int layerId, float* zValues, float* intensityValues, int lineLength, double xStep, Header* header);
        
        /// <summary>
        /// lineHeaders points to batchLength consecutive headers, which BatchUnmanagedHandler
        /// indexes one by one.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe private delegate void BatchUnmanagedCallback(string cameraId, int layerId, float* zValues, float* intensityValues, int lineLength, int batchLength, double xStep, Header* lineHeaders);
        #endregion

        #region lib imported methods ////////////////////////////////////////////

        /// <summary>
        /// Every import below binds to this native library by file name; the library is loaded when
        /// the first import is called.
        /// </summary>
        private const string FsApiDll = "Vevo.dll";

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _Close();

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _Connect(string cameraId, string ipv4);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _GetDeviceVersion(string cameraId, StringBuilder deviceVersion);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _GetDoubleParameter(string cameraId, string name, double* value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _GetFloatParameter(string cameraId, string name, float* value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _GetIntParameter(string cameraId, string name, Int32* value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _GetParameterSupport(string cameraId, string name, bool* value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _AdjustRoiAndFps(string cameraId, Int32 roiOperation, Int32 inValue, Int32* outValue);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _GetStringParameter(string cameraId, string name, StringBuilder value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _GetSerialNumber(string cameraId, StringBuilder serialNumber);

        /// <summary>
        /// _Open and _Discover return, through cameraIds, a pointer to an array of C string
        /// pointers, one per camera in cameraCount. ToList copies these into managed strings.
        /// </summary>
        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _Open(ref Int32 cameraCount, out IntPtr cameraIds, Int32 timeout);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _Discover(ref Int32 cameraCount, out IntPtr cameraIds, Int32 timeout);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetDoubleParameter(string cameraId, string name, double value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetFloatParameter(string cameraId, string name, float value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetLayerFloatParameter(string cameraId, Int32 layerId, string name, float value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetFrameGrabbedCallback(string cameraId, [MarshalAs(UnmanagedType.FunctionPtr)]FrameGrabberUnManagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetRawImageCallback(string cameraId, [MarshalAs(UnmanagedType.FunctionPtr)]RawImageUnManagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetIntParameter(string cameraId, string name, Int32 value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetLayerIntParameter(string cameraId, Int32 layerId, string name, Int32 value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _GetLayerIntParameter(string cameraId, Int32 layerId, string name, Int32* value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _GetLayerFloatParameter(string cameraId, Int32 layerId, string name, float* value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetPeaksGrabbedCallback(string cameraId, [MarshalAs(UnmanagedType.FunctionPtr)] PeakGrabberUnmanagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetPointCloudCallback(string cameraId, [MarshalAs(UnmanagedType.FunctionPtr)]PointCloudUnmanagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetProfileCallback(string cameraId, [MarshalAs(UnmanagedType.FunctionPtr)]ProfileUnmanagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetLineCallback(string cameraId, int layerId, [MarshalAs(UnmanagedType.FunctionPtr)]LineUnmanagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetBatchCallback(string cameraId, int layerId, [MarshalAs(UnmanagedType.FunctionPtr)]BatchUnmanagedCallback callback);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetStringParameter(string cameraId, string name, string value);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _StartGrabbing(string cameraId);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _StopGrabbing(string cameraId);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _WriteSensorData(string cameraId, Byte[] data, Int32 dataLength);

        /// <summary>
        /// Both the buffer and its length come back as native pointer-sized values. ReadSensorData
        /// converts the length and copies that many bytes.
        /// </summary>
        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _ReadSensorData(string cameraId, out IntPtr data, out IntPtr dataLength);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _UseVirtualCamera(string pathToPoints, char separator);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _IsConnected(string cameraId);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetLineSortingOrder(string cameraId, Int32 sortingOrder);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _DynamicSensorCtrlParameters(string cameraId, Int32 paramSetCount, DynSensorControl[] controlParameters);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern Int32 _ConvertPixelsToMicrometers(string cameraId, float* xValue, float* zValue);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _FieldCalibrationStart(string cameraId, string xCalibFile, string zCalibFile, double[] grooveHeightsExpected, Int32 numOfGrooveHeightsExpected, ref FieldCalibrationResults results);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _IntensityCalibrationStart(string cameraId, string xCalibrationFile, string zCalibrationFile, string intensityCalibrationFile, bool smoothHorizontal, double gain);

        /// <summary>
        /// These intensity calibration imports return a double, nothing or a bool instead of a
        /// status code, and their wrappers pass those values through unchanged.
        /// </summary>
        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern double _IntensityCalibrationProgress(string cameraId, string progressBitmapFile);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void _IntensityCalibrationStop(string cameraId, string correctedBitmap);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool _IntensityCalibrationSave(string cameraId, string outputFile);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _FieldCalibrationSave(string cameraId, string calibFile);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _CalibrationFlashWriter(string cameraId, string xCalibFile, string zCalibFile, Int32 sensorType, string deviceSerialNumber);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _CalibrationFlashReader(string cameraId, string xCalibFile, string zCalibFile);

        [DllImport(FsApiDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 _SetPeakDetectionParameters(string cameraId, MaterialType type, DetectionSensitivity sensitivity);
        #endregion

        #region public methods //////////////////////////////////////////////////

        /// <summary>
        /// Lets the native side write into a 256-character buffer. On any status other than Ok, the
        /// out value is an empty string instead of the buffer contents.
        /// </summary>
        public CameraStatusCode GetSerialNumber(string cameraId, out string serialNumber)
        {
            StringBuilder serial = new StringBuilder(256);
            var code = (CameraStatusCode)_GetSerialNumber(cameraId, serial);
            serialNumber = (code == CameraStatusCode.Ok) ? serial.ToString() : "";
            return code;
        }

        /// <summary>
        /// Same pattern as GetSerialNumber, but with a 64-character buffer.
        /// </summary>
        public CameraStatusCode GetDeviceVersion(string cameraId, out string deviceVersion)
        {
            StringBuilder version = new StringBuilder(64);
            var code = (CameraStatusCode)_GetDeviceVersion(cameraId, version);
            deviceVersion = (code == CameraStatusCode.Ok) ? version.ToString() : "";
            return code;
        }

        /// <summary>
        /// Copies *bytes bytes out of native memory into a fresh array before the lookup, so the
        /// caller gets an array independent of the native buffer. The copy happens even when no
        /// callback is stored for the camera. Any exception from the caller's delegate is caught
        /// here and goes no further.
        /// </summary>
        unsafe private void FrameGrabberUnManagedHandler(string cameraId, byte* image, int* bytes, double* receptionFreq)
        {
            byte[] imagebuf = new byte[*bytes];
            Marshal.Copy(new IntPtr(image), imagebuf, 0, *bytes);
            FrameGrabberCallback callback;
            if (_frameGrabberCallbacks.TryGetValue(cameraId, out callback))
            {
                try { callback(imagebuf, *bytes, *receptionFreq); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Stores the caller's delegate and the handler delegate for this camera, then registers
        /// the handler natively. The dictionary entry keeps the handler delegate reachable while
        /// native code holds only its function pointer. Calling again for the same camera replaces
        /// both entries.
        /// </summary>
        [System.Obsolete("Replaced by SetRawImageCallback")]
        unsafe public CameraStatusCode SetFrameGrabberCallback(string cameraId, FrameGrabberCallback callback)
        {
            _frameGrabberCallbacks[cameraId] = callback;
            _frameGrabberUnManagedCallbacks[cameraId] = FrameGrabberUnManagedHandler;
            return (CameraStatusCode)_SetFrameGrabbedCallback(cameraId, _frameGrabberUnManagedCallbacks[cameraId]);
        }

        /// <summary>
        /// Returns early on a null id because Dictionary.Remove throws on a null key. Native
        /// deregistration with null comes before the handler delegate is dropped, so the native
        /// side is told to stop first.
        /// </summary>
        public void RemoveFrameGrabberCallback(string cameraId)
        {
            if (cameraId == null) {return;}
            _frameGrabberCallbacks.Remove(cameraId);
            _SetFrameGrabbedCallback(cameraId, null);
            _frameGrabberUnManagedCallbacks.Remove(cameraId);
        }

        /// <summary>
        /// Works like FrameGrabberUnManagedHandler, except that the header is copied through
        /// Convert inside the try block before the callback runs.
        /// </summary>
        unsafe private void RawImageUnManagedHandler(string cameraId, byte* image, int* bytes, Header* header)
        {
            byte[] imagebuf = new byte[*bytes];
            Marshal.Copy(new IntPtr(image), imagebuf, 0, *bytes);
            RawImageCallback callback;
            if (_rawImageCallbacks.TryGetValue(cameraId, out callback))
            {
                try { Header dst; Convert(header, out dst); callback(imagebuf, *bytes, dst); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Same registration pattern as SetFrameGrabberCallback, for the header-carrying image
        /// callback.
        /// </summary>
        unsafe public CameraStatusCode SetRawImageCallback (string cameraId, RawImageCallback callback)
        {
            _rawImageCallbacks[cameraId] = callback;
            _rawImageUnManagedCallbacks[cameraId] = RawImageUnManagedHandler;
            return (CameraStatusCode)_SetRawImageCallback(cameraId, _rawImageUnManagedCallbacks[cameraId]);
        }

        /// <summary>
        /// Same null guard and removal order as RemoveFrameGrabberCallback.
        /// </summary>
        public void RemoveRawImageCallback(string cameraId)
        {
            if (cameraId == null) { return; }
            _rawImageCallbacks.Remove(cameraId);
            _SetRawImageCallback(cameraId, null);
            _rawImageUnManagedCallbacks.Remove(cameraId);
        }

        /// <summary>
        /// Keeps only peaks with Intensity above zero, copying each into a new list. The list is
        /// built before the lookup, even when no callback is stored.
        /// </summary>
        unsafe private void PeakGrabberUnmanagedHandler(string cameraId, Peak* peaks, int* peakCount, int* peaksInQueue, double* receptionFreq, uint* imageIndex)
        {
            IList<Peak> buf = new List<Peak>();
	        PeakGrabberCallback callback;
            for (int i = 0; i < *peakCount; i++)
            {
                if (peaks[i].Intensity > 0.0f) // Filter invalid peaks
                {
                    buf.Add(new Peak { X = peaks[i].X, Y = peaks[i].Y, Intensity = peaks[i].Intensity, InterleavePhase = peaks[i].InterleavePhase });
                }
            }
        
            if (_peakGrabberCallbacks.TryGetValue(cameraId, out callback))
            {
                // A null peaksInQueue pointer is reported as zero peaks left instead of being
                // dereferenced. receptionFreq and imageIndex are read directly.
                try { if (IntPtr.Zero == new IntPtr(peaksInQueue)) { callback(buf, 0, *receptionFreq, *imageIndex); } else { callback(buf, *peaksInQueue, *receptionFreq, *imageIndex); } } catch (Exception) { }
            }
        }

        [System.Obsolete("Replaced by SetProfileCallback")]
        unsafe public CameraStatusCode SetPeakGrabberCallback(string cameraId, PeakGrabberCallback callback)
        {
            _peakGrabberCallbacks[cameraId] = callback;
            _peakGrabberUnmanagedCallbacks[cameraId] = PeakGrabberUnmanagedHandler;
            return (CameraStatusCode)_SetPeaksGrabbedCallback(cameraId, _peakGrabberUnmanagedCallbacks[cameraId]);
        }

        public void RemovePeakGrabberCallback(string cameraId)
        {
            if (cameraId == null) { return; }
            _peakGrabberCallbacks.Remove(cameraId);
            _SetPeaksGrabbedCallback(cameraId, null);
            _peakGrabberUnmanagedCallbacks.Remove(cameraId);
        }

        /// <summary>
        /// Uses the shared Convert overload, so points with zero intensity are dropped here as
        /// well. The queue count is handled as in PeakGrabberUnmanagedHandler.
        /// </summary>
        unsafe private void PointCloudUnmanagedHandler(string cameraId, Point* pointCloud, int* pointCount, int* pointsInQueue, double* receptionFreq, uint* imageIndex)
        {
            IList<Point> buf;
            Convert(pointCloud, pointCount, out buf);
            PointCloudCallback callback;

            if (_pointCloudCallbacks.TryGetValue(cameraId, out callback))
            {
                try { if (IntPtr.Zero == new IntPtr(pointsInQueue)) { callback(buf, 0, *receptionFreq, *imageIndex); } else { callback(buf, *pointsInQueue, *receptionFreq, *imageIndex); } } catch (Exception) { }
            }
        }

        [System.Obsolete("Replaced by SetProfileCallback")]
        unsafe public CameraStatusCode SetPointCloudCallback(string cameraId, PointCloudCallback callback)
        {
            _pointCloudCallbacks[cameraId] = callback;
            _pointCloudUnmanagedCallbacks[cameraId] = PointCloudUnmanagedHandler;
            return (CameraStatusCode)_SetPointCloudCallback(cameraId, _pointCloudUnmanagedCallbacks[cameraId]);
        }

        public void RemovePointCloudCallback(string cameraId)
        {
            if (cameraId == null) {return;}
            _pointCloudCallbacks.Remove(cameraId);
            _SetPointCloudCallback(cameraId, null);
            _pointCloudUnmanagedCallbacks.Remove(cameraId);
        }

        /// <summary>
        /// Also skips a stored null delegate, since SetProfileCallback accepts null.
        /// </summary>
        unsafe private void ProfileUnmanagedHandler(string cameraId, Point* points, int* pointCount, Header* header)
        {
            IList<Point> pointsBuf;
            Convert(points, pointCount, out pointsBuf);
            ProfileCallback callback;

            if (_profileCallbacks.TryGetValue(cameraId, out callback) && callback != null)
            {
                try { Header headerBuf; Convert(header, out headerBuf); callback(pointsBuf, headerBuf); } catch(Exception) {}
            }
        }

        /// <summary>
        /// Looks up the delegate under a camera-and-layer key: camera "A" with layer 3 gives "A_3".
        /// The header and both float arrays are copied inside the try block, so a failed copy is
        /// swallowed together with any exception from the callback.
        /// </summary>
        unsafe private void LineUnmanagedHandler(string cameraId, int layerId, float* zValues, float *intensityValues, int line_length, double xStep, Header* header)
        {
            LineCallback callback;
            if (_lineCallbacks.TryGetValue(cameraId + "_" + layerId.ToString(), out callback) && callback != null)
            {
                try
                {
                    Header headerBuf; Convert(header, out headerBuf);
                    float[] zBuf = Convert(zValues, line_length);
                    float[] iBuf = Convert(intensityValues, line_length);
                    callback(layerId, zBuf, iBuf, line_length, xStep, headerBuf);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns immediately, without copying anything, when no non-null delegate is stored for
        /// this camera and layer.
        /// </summary>
        unsafe private void BatchUnmanagedHandler(string cameraId, int layerId, float* zValues, float* intensityValues, int lineLength, int batchLength, double xStep, Header* lineHeaders)
        {
            BatchCallback callback;
            if (!_batchCallbacks.TryGetValue(cameraId + "_" + layerId.ToString(), out callback) || callback == null) { return; }

            try
            {
                // Each header is copied whole from the native array, one per line of the batch.
                IList<Header> batchHeaders = new List<Header>();
                for(int n=0;n < batchLength;n++)
                {
                    batchHeaders.Add(lineHeaders[n]);
                }

                // Each array holds every line of the batch. For example, lineLength 2048 with
                // batchLength 4 gives 8192 floats.
                float[] zBuf = Convert(zValues, lineLength * batchLength);
                float[] iBuf = Convert(intensityValues, lineLength * batchLength);
                callback(layerId, zBuf, iBuf, lineLength, batchLength, xStep, batchHeaders);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// May store a null delegate; ProfileUnmanagedHandler checks for null before calling it.
        /// </summary>
        unsafe public CameraStatusCode SetProfileCallback(string cameraId, ProfileCallback callback)
        {
            _profileCallbacks[cameraId] = callback;
            _profileUnmanagedCallbacks[cameraId] = ProfileUnmanagedHandler;
            return (CameraStatusCode)_SetProfileCallback(cameraId, _profileUnmanagedCallbacks[cameraId]);
        }

        public void RemoveProfileCallback(string cameraId)
        {
            if (cameraId == null) {return;}
            _profileCallbacks.Remove(cameraId);
            _SetProfileCallback(cameraId, null);
            _profileUnmanagedCallbacks.Remove(cameraId);

        }

        /// <summary>
        /// Layer ids are limited to 0 through 9, the same range RemoveLineCallback clears. Any
        /// other id returns CameraErrorParamValueInvalid without touching the dictionaries or the
        /// native side.
        /// </summary>
        unsafe public CameraStatusCode SetLineCallback(string cameraId, int layerId, LineCallback callback)
        {
            //Too many layers or invalid value
            if (layerId >= 10 || layerId < 0) { return CameraStatusCode.CameraErrorParamValueInvalid; }

            _lineCallbacks[cameraId + "_" + layerId.ToString()] = callback;
            _lineUnmanagedCallbacks[cameraId + "_" + layerId.ToString()] = LineUnmanagedHandler;
            return (CameraStatusCode)_SetLineCallback(cameraId, layerId, _lineUnmanagedCallbacks[cameraId + "_" + layerId.ToString()]);
        }

        /// <summary>
        /// Clears all ten layers for the camera. Native deregistration is called for every layer,
        /// whether or not a callback was set on it.
        /// </summary>
        public void RemoveLineCallback(string cameraId)
        {
            if (cameraId == null) { return; }
            for (int i = 0; i < 10; i++)
            {
                _lineCallbacks.Remove(cameraId + "_" + i.ToString());
                _SetLineCallback(cameraId, i, null);
                _lineUnmanagedCallbacks.Remove(cameraId + "_" + i.ToString());
            }
        }

        /// <summary>
        /// Same layer range and key scheme as SetLineCallback, but stored in the batch
        /// dictionaries.
        /// </summary>
        unsafe public CameraStatusCode SetBatchCallback(string cameraId, int layerId, BatchCallback callback)
        {
            //Too many layers or invalid value
            if (layerId >= 10 || layerId < 0) { return CameraStatusCode.CameraErrorParamValueInvalid; }

            _batchCallbacks[cameraId + "_" + layerId.ToString()] = callback;
            _batchUnmanagedCallbacks[cameraId + "_" + layerId.ToString()] = BatchUnmanagedHandler;
            return (CameraStatusCode)_SetBatchCallback(cameraId, layerId, _batchUnmanagedCallbacks[cameraId + "_" + layerId.ToString()]);
        }

        /// <summary>
        /// Same ten-layer sweep as RemoveLineCallback, applied to batch callbacks.
        /// </summary>
        public void RemoveBatchCallback(string cameraId)
        {
            if (cameraId == null) { return; }
            for (int i = 0; i < 10; i++)
            {
                _batchCallbacks.Remove(cameraId + "_" + i.ToString());
                _SetBatchCallback(cameraId, i, null);
                _batchUnmanagedCallbacks.Remove(cameraId + "_" + i.ToString());
            }
        }

        public CameraStatusCode StartGrabbing(string cameraId)
        {
            return (CameraStatusCode)_StartGrabbing(cameraId);
        }

        public CameraStatusCode StopGrabbing(string cameraId)
        {
            return (CameraStatusCode)_StopGrabbing(cameraId);
        }

        /// <summary>
        /// The sorting order enum is passed as its integer value.
        /// </summary>
        public CameraStatusCode SetLineSortingOrder(string cameraId, SortingOrder sortingOrder)
        {
            return (CameraStatusCode)_SetLineSortingOrder(cameraId, (Int32)sortingOrder);
        }

        /// <summary>
        /// The native side takes a fixed five-element array. Up to five expected heights are copied
        /// in, and the count tells it how many are used. With seven heights, only the first five
        /// are sent and numOfItems is 5. With two heights, slots 2 to 4 stay 0. A null list throws
        /// from Count().
        /// </summary>
        public CameraStatusCode FieldCalibrationStart(string cameraId, string xCalibFile, string zCalibFile, List<double> grooveHeightsExpected, ref FieldCalibrationResults results)
        {
            double[] grooves = new double[5];

            int numOfItems = grooveHeightsExpected.Count();
            if (numOfItems > 5) { numOfItems = 5; }

            for (int i = 0; i < numOfItems; i++) { grooves[i] = grooveHeightsExpected[i]; }

            return (CameraStatusCode)_FieldCalibrationStart(cameraId, xCalibFile, zCalibFile, grooves, numOfItems, ref results);
        }

        public CameraStatusCode IntensityCalibrationStart(string cameraId, string xCalibrationFile, string zCalibrationFile, string intensityCalibrationFile, bool smoothHorizontal, double gain)
        {
            return (CameraStatusCode)_IntensityCalibrationStart(cameraId, xCalibrationFile, zCalibrationFile, intensityCalibrationFile, smoothHorizontal, gain);
        }

        /// <summary>
        /// Returns the native double unchanged; no status code is involved.
        /// </summary>
        public double IntensityCalibrationProgress(string cameraId, string progressBitmap)
        {
            return _IntensityCalibrationProgress(cameraId,progressBitmap);
        }

        public void IntensityCalibrationStop(string cameraId, string correctedBitmap)
        {
            _IntensityCalibrationStop(cameraId, correctedBitmap);
        }

        public bool IntensityCalibrationSave(string cameraId, string outputFile)
        {
            return _IntensityCalibrationSave(cameraId, outputFile);
        }

        public CameraStatusCode FieldCalibrationSave(string cameraId, string fileName)
        {
            return (CameraStatusCode)_FieldCalibrationSave(cameraId, fileName);
        }

        /// <summary>
        /// The SetParameter overloads pick the native setter by the static type of value. A literal
        /// 1 goes to the int setter, and 1f goes to the float setter.
        /// </summary>
        public CameraStatusCode SetParameter(string cameraId, string name, float value)
        {
            return (CameraStatusCode)_SetFloatParameter(cameraId, name, value);
        }

        public CameraStatusCode SetParameter(string cameraId, string name, Int32 value)
        {
            return (CameraStatusCode)_SetIntParameter(cameraId, name, value);
        }

        public CameraStatusCode SetLayerParameter(string cameraId, Int32 layerId, string name, float value)
        {
            return (CameraStatusCode)_SetLayerFloatParameter(cameraId, layerId, name, value);
        }

        public CameraStatusCode SetLayerParameter(string cameraId, Int32 layerId, string name, Int32 value)
        {
            return (CameraStatusCode)_SetLayerIntParameter(cameraId, layerId, name, value);
        }

        /// <summary>
        /// Passes the address of a local to the native call and copies it out afterwards. value is
        /// assigned whatever status comes back, so check the code before using it.
        /// </summary>
        unsafe public CameraStatusCode GetLayerParameter(string cameraId, Int32 layerId, string name, out Int32 value)
        {
            Int32 val;
            var code = (CameraStatusCode)_GetLayerIntParameter(cameraId, layerId, name, &val);
            value = val;
            return code;
        }

        unsafe public CameraStatusCode GetLayerParameter(string cameraId, Int32 layerId, string name, out float value)
        {
            float val;
            var code = (CameraStatusCode)_GetLayerFloatParameter(cameraId, layerId, name, &val);
            value = val;
            return code;
        }

        public CameraStatusCode SetParameter(string cameraId, string name, double value)
        {
            return (CameraStatusCode)_SetDoubleParameter(cameraId, name, value);
        }

        public CameraStatusCode SetParameter(string cameraId, string name, string value)
        {
            return (CameraStatusCode)_SetStringParameter(cameraId, name, value);
        }

        /// <summary>
        /// Same pointer-to-local pattern as GetLayerParameter, for camera-wide parameters.
        /// </summary>
        unsafe public CameraStatusCode GetParameter(string cameraId, string name, out float value)
        {
            float val;
            var code = (CameraStatusCode)_GetFloatParameter(cameraId, name, &val);
            value = val;
            return code;
        }

        unsafe public CameraStatusCode GetParameter(string cameraId, string name, out double value)
        {
            double val;
            var code = (CameraStatusCode)_GetDoubleParameter(cameraId, name, &val);
            value = val;
            return code;
        }

        unsafe public CameraStatusCode GetParameter(string cameraId, string name, out Int32 value)
        {
            Int32 val;
            var code = (CameraStatusCode)_GetIntParameter(cameraId, name, &val);
            value = val;
            return code;
        }

        unsafe public CameraStatusCode GetParameterSupport(string cameraId, string name, out bool value)
        {
            bool val;
            var code = (CameraStatusCode)_GetParameterSupport(cameraId, name, &val);
            value = val;
            return code;
        }

        /// <summary>
        /// inValue goes in and the native result comes back through outValue. roiOperation is
        /// passed through as a raw integer.
        /// </summary>
        unsafe public CameraStatusCode AdjustRoiAndFps(string cameraId, Int32 roiOperation, Int32 inValue, out Int32 outValue)
        {
            Int32 val;
            var code = (CameraStatusCode)_AdjustRoiAndFps(cameraId, roiOperation, inValue, &val);
            outValue = val;
            return code;
        }

        /// <summary>
        /// Uses a 256-character buffer and returns an empty string on any non-Ok status.
        /// </summary>
        public CameraStatusCode GetParameter(string cameraId, string name, out string value)
        {
            StringBuilder str = new StringBuilder(256);
            var code = (CameraStatusCode)_GetStringParameter(cameraId, name, str);
            value = (code == CameraStatusCode.Ok) ? str.ToString() : "";
            return code;
        }

        /// <summary>
        /// Takes no camera id, unlike the other wrappers.
        /// </summary>
        public CameraStatusCode Close ()
        {
            return (CameraStatusCode)_Close();
        }

        /// <summary>
        /// On Ok with at least one camera, cameraIds receives the copied ids. Otherwise cameraCount
        /// is forced to 0 and cameraIds stays null, so callers can use cameraCount to tell whether
        /// a list exists.
        /// </summary>
        public CameraStatusCode Open(ref Int32 cameraCount, out List<string> cameraIds, Int32 timeout)
        {
            cameraIds = null;
            IntPtr cameraIdsPtr;
            var st = (CameraStatusCode)_Open(ref cameraCount, out cameraIdsPtr, timeout);
            if (st == CameraStatusCode.Ok && cameraCount > 0) { cameraIds = ToList(cameraIdsPtr, cameraCount); return st; }
            cameraCount = 0; // reset the camera count of the camera access wasn't successful! (opening a camera that is already connected generates an error)
            return st;
        }

        /// <summary>
        /// Unlike Open, builds the list whenever the native count is positive, whatever the status.
        /// cameraCount is left exactly as the native side set it.
        /// </summary>
        public CameraStatusCode Discover(ref Int32 cameraCount, out List<string> cameraIds, Int32 timeout)
        {
            cameraIds = null;

            IntPtr cameraIdsPtr;
            var st = (CameraStatusCode)_Discover(ref cameraCount, out cameraIdsPtr, timeout);
            if (cameraCount > 0) { cameraIds = ToList(cameraIdsPtr, cameraCount); }
            return st;
        }

        public CameraStatusCode Connect(string cameraId, string ipv4)
        {
            return (CameraStatusCode)_Connect(cameraId, ipv4);
        }

        public CameraStatusCode CalibrationFlashWriter(string cameraId, string xCalibFile, string zCalibFile, Int32 sensorType, string deviceSerialNumber)
        {
            return (CameraStatusCode)_CalibrationFlashWriter(cameraId, xCalibFile, zCalibFile, sensorType, deviceSerialNumber);
        }

        public CameraStatusCode CalibrationFlashReader(string cameraId, string xCalibFile, string zCalibFile)
        {
            return (CameraStatusCode)_CalibrationFlashReader(cameraId, xCalibFile, zCalibFile);
        }

        /// <summary>
        /// Both enums are marshalled as their integer values.
        /// </summary>
        public CameraStatusCode SetPeakDetectionParameters(string cameraId, MaterialType type, DetectionSensitivity sensitivity)
        {
            return (CameraStatusCode)_SetPeakDetectionParameters(cameraId, type, sensitivity);
        }

        /// <summary>
        /// dataLength is passed separately from the array, so it does not have to equal
        /// data.Length.
        /// </summary>
        public CameraStatusCode WriteToSensorFlash(string cameraId, Byte[] data, Int32 dataLength)
        {
            return (CameraStatusCode)_WriteSensorData(cameraId, data, dataLength);
        }

        /// <summary>
        /// x and z start out holding the pixel values, and the native call overwrites them in place
        /// through their addresses. That is why one pair of locals serves as both input and output.
        /// </summary>
        unsafe public CameraStatusCode ConvertPixelsToMicrometers(string cameraId, float pixelX, float pixelZ, out float xValue, out float zValue)
        {
            float x, z;
            x = pixelX;
            z = pixelZ;
            CameraStatusCode st = (CameraStatusCode)_ConvertPixelsToMicrometers(cameraId, &x, &z);
            xValue = x;
            zValue = z;
            return st;
        }

        /// <summary>
        /// Starts from an empty array and a zero length, so both out values are set on every path,
        /// including a non-Ok status.
        /// </summary>
        public CameraStatusCode ReadSensorData(string cameraId, out byte[] data, out Int32 dataLength)
        {
            data = new Byte[0];
            dataLength = 0;
            IntPtr retrievedData;
            IntPtr retrievedDataLength;
            var st = (CameraStatusCode)_ReadSensorData(cameraId, out retrievedData, out retrievedDataLength);

            if (st == CameraStatusCode.Ok)
            {
                try
                {
                    // ToInt32 throws OverflowException in a 64-bit process if the length exceeds
                    // the Int32 range. That, or a failed copy, is reported as
                    // CameraErrorFlashRead.
                    dataLength = retrievedDataLength.ToInt32();
                    data = new byte[dataLength];
                    Marshal.Copy(retrievedData, data, 0, dataLength);
                }
                catch (Exception)
                {
                    return CameraStatusCode.CameraErrorFlashRead;
                }
            }

            return st;
        }

        public CameraStatusCode UseVirtualCamera(string pathToPoints, char separator = ';')
        {
            return (CameraStatusCode)_UseVirtualCamera(pathToPoints, separator);
        }

        public CameraStatusCode IsConnected(string cameraId)
        {
            return (CameraStatusCode)_IsConnected(cameraId);
        }

        /// <summary>
        /// paramSetCount is passed beside the array, and the array is marshalled as a block of
        /// DynSensorControl structs.
        /// </summary>
        public CameraStatusCode DynamicSensorCtrlParameters(string cameraId, Int32 paramSetCount, DynSensorControl[] controlParameters)
        {
            return (CameraStatusCode)_DynamicSensorCtrlParameters(cameraId, paramSetCount, controlParameters);
        }
        /// <summary>
        /// Copies count pointers from the native array, then reads each one as a null-terminated
        /// ANSI string. A count of 0 gives an empty list.
        /// </summary>
        private static List<string> ToList(IntPtr ptrToCStringArray, Int32 count)
        {
            IntPtr[] strPtrArray = new IntPtr[count];
            string[] strArray = new string[count];

            Marshal.Copy(ptrToCStringArray, strPtrArray, 0, count);

            for (int i = 0; i < count; ++i)
            {
                strArray[i] = Marshal.PtrToStringAnsi(strPtrArray[i]);
            }

            return strArray.ToList();
        }

        /// <summary>
        /// Converts an array 'Peak' to a byte image src (raw bytes of pixels).
        /// Converted peaks might be saved to a bitmap (see System.Drawing)
        /// </summary>
        /// <param name="peaks">Peak data which should be converted into an image array</param>
        /// <param name="width">Width param which is needed to create the image array</param>
        /// <param name="height">Height param which is needed to create the image array</param>
        /// <returns></returns>
        public static Byte[] ConvertPeakDataToImage(IList<Peak> peaks, Int32 width, Int32 height)
        {
            // An empty list gives null rather than a blank image, and a null list throws from
            // Any().
            if (!peaks.Any()) { return null; }

            // Row-major, one byte per pixel. For example, width 640 and height 480 give 307200
            // bytes.
            Byte[] img = new Byte[height * width];
            // Peaks outside the image are skipped. Y is a float and is truncated when indexing: X
            // 10, Y 2.7 and width 640 land at 10 + 2 * 640 = 1290. A later peak on the same pixel
            // overwrites an earlier one.
            foreach (Peak p in peaks.Where(p => p.X >= 0 && p.X < width && p.Y >= 0 && p.Y < height))
            {
                img[p.X + (int)p.Y * width] = (byte)p.Intensity;
            }
            return img;
        }

        public static Byte[] ConvertPointCloudToImage(IList<Point> pointCloud, Int32 width, Int32 height)
        {
            // Same empty and null behaviour as ConvertPeakDataToImage.
            if (!pointCloud.Any()) { return null; }

            Byte[] img = new Byte[height * width];
            foreach (Point p in pointCloud.Where(p => p.X >= 0 && p.X < width && p.Y >= 0 && p.Y < height))
            {
                // X stays a float until after the row offset is added. For example, X 10.6, Y 2.7
                // and width 640 give (int)(10.6 + 1280) = 1290.
                img[(int)(p.X + (int)p.Y * width)] = (byte)p.Intensity;
            }
            return img;
        }

        /// <summary>
        /// Shared by the point cloud and profile handlers. Points with Intensity of 0 or below are
        /// left out, so the result can be shorter than *srcItemCount.
        /// </summary>
        unsafe private void Convert(Point* src, int* srcItemCount, out IList<Point> dst)
        {
            dst = new List<Point>();
            for (int i = 0; i < *srcItemCount; i++)
            {
                // Filter null-points
                if (src[i].Intensity > 0.0f)
                {
                    dst.Add(new Point { X = src[i].X, Y = src[i].Y, Intensity = src[i].Intensity, InterleavePhase = src[i].InterleavePhase });
                }
            }
        }

        /// <summary>
        /// Copies the header field by field. TimeStamp is not assigned separately, because it
        /// occupies the same eight bytes as ReceptionFrequency.
        /// </summary>
        unsafe private void Convert(Header* src, out Header dst)
        {
            dst = new Header
            {
                EnabledFields = src->EnabledFields,
                ReceptionQueueSize = src->ReceptionQueueSize,
                ReceptionFrequency = src->ReceptionFrequency,
                Index = src->Index,
                InputState = src->InputState,
                PulseWidth = src->PulseWidth,
                Location = src->Location
            };
        }

        /// <summary>
        /// Copies element by element into a new array of srcItemCount floats; a count of 0 gives an
        /// empty array.
        /// </summary>
        unsafe private float[] Convert(float* src, Int32 srcItemCount)
        {
            float[] dst = new float[srcItemCount];
            for (Int32 i = 0; i < srcItemCount; i++)
            {
                dst[i] = src[i];
            }
            return dst;
        }

        /// <summary>
        /// True when any bit of bit is also set in bitmask. Example: IsBitSet(Bit.Location, 5) is
        /// true, since 5 &amp; 4 = 4.
        /// </summary>
        public static bool IsBitSet(UInt64 bit, UInt64 bitmask)
        {
            return (bitmask & bit) != 0;
        }

        /// <summary>
        /// Caller delegates and the handler delegates registered natively. They are keyed by camera
        /// id, or for line and batch callbacks by camera id plus "_" and the layer. Holding the
        /// handler delegates here keeps them reachable while native code holds their function
        /// pointers.
        /// </summary>
        readonly Dictionary<string, FrameGrabberCallback> _frameGrabberCallbacks = new Dictionary<string, FrameGrabberCallback>();
        readonly Dictionary<string, FrameGrabberUnManagedCallback> _frameGrabberUnManagedCallbacks = new Dictionary<string, FrameGrabberUnManagedCallback>();
        readonly Dictionary<string, RawImageCallback> _rawImageCallbacks = new Dictionary<string, RawImageCallback>();
        readonly Dictionary<string, RawImageUnManagedCallback> _rawImageUnManagedCallbacks = new Dictionary<string, RawImageUnManagedCallback>();
        readonly Dictionary<string, PeakGrabberCallback> _peakGrabberCallbacks = new Dictionary<string, PeakGrabberCallback>();
        readonly Dictionary<string, PeakGrabberUnmanagedCallback> _peakGrabberUnmanagedCallbacks = new Dictionary<string, PeakGrabberUnmanagedCallback>();
        readonly Dictionary<string, PointCloudCallback> _pointCloudCallbacks = new Dictionary<string, PointCloudCallback>();
        readonly Dictionary<string, PointCloudUnmanagedCallback> _pointCloudUnmanagedCallbacks = new Dictionary<string, PointCloudUnmanagedCallback>();
        readonly Dictionary<string, ProfileCallback> _profileCallbacks = new Dictionary<string, ProfileCallback>();
        readonly Dictionary<string, LineCallback> _lineCallbacks = new Dictionary<string, LineCallback>();
        readonly Dictionary<string, BatchCallback> _batchCallbacks = new Dictionary<string, BatchCallback>();
        readonly Dictionary<string, ProfileUnmanagedCallback> _profileUnmanagedCallbacks = new Dictionary<string, ProfileUnmanagedCallback>();
        readonly Dictionary<string, LineUnmanagedCallback> _lineUnmanagedCallbacks = new Dictionary<string, LineUnmanagedCallback>();
        readonly Dictionary<string, BatchUnmanagedCallback> _batchUnmanagedCallbacks = new Dictionary<string, BatchUnmanagedCallback>();

        #endregion  
    }
}

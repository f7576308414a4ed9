/*
 * Covers finding, connecting and closing virtual cameras, reading their identity, typed sensor and
 * per-layer parameters, and fitting the region of interest against the frame rate. Virtual cameras
 * are added by UseVirtualCamera, appear in Discover, and must be connected before use. Close drops
 * them all, after which every id is unknown.
 */
using System;
using System.Collections.Generic;
using OblaRa.FsApiNet.Model;
using Xunit;

namespace OblaRa.FsApiNet.Tests
{
    public class CameraTests : VirtualCameraTest
    {
        [Fact]
        public void FindsAndConnectsCameras()
        {
            Int32 count = 0;
            // With no virtual camera added yet, Discover finds none and leaves count at 0.
            Assert.Equal(CameraStatusCode.CameraNotFound, Api.Discover(ref count, out List<string> cameraIds, 1000));
            Assert.Equal(0, count);
            Assert.Equal(CameraStatusCode.CameraErrorFileNotFound, Api.UseVirtualCamera(Folder + "/none.txt"));

            Assert.Equal(CameraStatusCode.Ok, Api.UseVirtualCamera(Write("a.txt", "1;2;30")));
            // The optional separator lets b.txt use commas instead of semicolons.
            Assert.Equal(CameraStatusCode.Ok, Api.UseVirtualCamera(Write("b.txt", "1,2,30"), ','));
            Assert.Equal(CameraStatusCode.Ok, Api.Discover(ref count, out cameraIds, 1000));
            Assert.Equal(2, cameraIds.Count);
            // Each added file gets its own id, even though both hold the same point.
            Assert.NotEqual(cameraIds[0], cameraIds[1]);

            // A discovered camera answers NotConnected until Connect; an unknown id would answer
            // CameraNotFound instead.
            Assert.Equal(CameraStatusCode.NotConnected, Api.IsConnected(cameraIds[0]));
            // An address of three parts is not a valid IPv4 address and is refused.
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.Connect(cameraIds[0], "127.0.1"));
            Assert.Equal(CameraStatusCode.CameraNotFound, Api.Connect("nothing", "127.0.0.1"));
            Assert.Equal(CameraStatusCode.Ok, Api.Connect(cameraIds[0], "127.0.0.1"));
            Assert.Equal(CameraStatusCode.Ok, Api.IsConnected(cameraIds[0]));

            // Open connects the other camera too, and answers an error for the one connected already
            Assert.NotEqual(CameraStatusCode.Ok, Api.Open(ref count, out List<string> opened, 1000));
            // Open sets count to 0 when it fails, although it did connect cameraIds[1], as the
            // next line shows.
            Assert.Equal(0, count);
            Assert.Equal(CameraStatusCode.Ok, Api.IsConnected(cameraIds[1]));

            Assert.Equal(CameraStatusCode.Ok, Api.Close());
            // After Close the ids are unknown, not just disconnected.
            Assert.Equal(CameraStatusCode.CameraNotFound, Api.IsConnected(cameraIds[0]));
            Assert.Equal(CameraStatusCode.CameraNotFound, Api.Open(ref count, out opened, 1000));
            // A failed Open answers a null list rather than an empty one.
            Assert.Null(opened);
        }

        [Fact]
        public void IdentifiesACamera()
        {
            // The serial number is the points file's name without its extension.
            string id = Connect("FS-1234.txt", "1;2;30");
            Assert.Equal(CameraStatusCode.Ok, Api.GetSerialNumber(id, out string serial));
            Assert.Equal("FS-1234", serial);
            Assert.Equal(CameraStatusCode.Ok, Api.GetDeviceVersion(id, out string version));
            Assert.NotEmpty(version);
            Assert.Equal(CameraStatusCode.CameraNotFound, Api.GetSerialNumber("nothing", out serial));
            // An unknown id still sets serial, to an empty string rather than null.
            Assert.Equal("", serial);
        }

        [Fact]
        public void ReadsAndWritesParameters()
        {
            string id = Connect("p.txt", "1;2;30");
            // Each parameter keeps the type it was set with: Int32, float, double or string.
            Assert.Equal(CameraStatusCode.Ok, Api.SetParameter(id, "Gain", 3));
            Assert.Equal(CameraStatusCode.Ok, Api.SetParameter(id, "PulseWidth", 2.5f));
            Assert.Equal(CameraStatusCode.Ok, Api.SetParameter(id, "Scale", 0.125));
            Assert.Equal(CameraStatusCode.Ok, Api.SetParameter(id, "Mode", "fast"));
            Assert.Equal(CameraStatusCode.Ok, Api.GetParameter(id, "Gain", out Int32 gain));
            Assert.Equal(CameraStatusCode.Ok, Api.GetParameter(id, "PulseWidth", out float pulseWidth));
            Assert.Equal(CameraStatusCode.Ok, Api.GetParameter(id, "Scale", out double scale));
            Assert.Equal(CameraStatusCode.Ok, Api.GetParameter(id, "Mode", out string mode));
            Assert.Equal((3, 2.5f, 0.125, "fast"), (gain, pulseWidth, scale, mode));

            Assert.Equal(CameraStatusCode.UnknownParameter, Api.GetParameter(id, "Never", out gain));
            // Reading Gain, stored as Int32, into a float fails with ParamTypeInvalid rather than
            // converting.
            Assert.Equal(CameraStatusCode.ParamTypeInvalid, Api.GetParameter(id, "Gain", out pulseWidth));
            // Support is answered through the out flag; the status code is not checked here.
            Api.GetParameterSupport(id, "Gain", out bool supported);
            Assert.True(supported);
            Api.GetParameterSupport(id, "Never", out supported);
            Assert.False(supported);

            Assert.Equal(CameraStatusCode.Ok, Api.SetLayerParameter(id, 1, "Threshold", 7));
            Assert.Equal(CameraStatusCode.Ok, Api.SetLayerParameter(id, 1, "Offset", 0.5f));
            Assert.Equal(CameraStatusCode.Ok, Api.GetLayerParameter(id, 1, "Threshold", out Int32 threshold));
            Assert.Equal(CameraStatusCode.Ok, Api.GetLayerParameter(id, 1, "Offset", out float offset));
            Assert.Equal((7, 0.5f), (threshold, offset));
            // Layer parameters are kept per layer, so Threshold set on layer 1 is unknown on layer
            // 2; layer 10 is outside the accepted range.
            Assert.Equal(CameraStatusCode.UnknownParameter, Api.GetLayerParameter(id, 2, "Threshold", out threshold));
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.SetLayerParameter(id, 10, "Threshold", 7));
        }

        [Fact]
        public void FitsRoiAndFrameRate()
        {
            // the stand-in's sensor is as high as the file's largest row + 1 (here 10) and reads 100000 rows a second
            string id = Connect("roi.txt", "0;9;30");
            // 5 rows read at 100000 rows a second give 100000 / 5 = 20000 frames a second.
            Assert.Equal(CameraStatusCode.Ok, Api.AdjustRoiAndFps(id, (Int32)RoiOperation.GetFpsForRoi, 5, out Int32 value));
            Assert.Equal(20000, value);
            // This answer follows the current ROI, here the whole 10-row sensor: 100000 / 10 =
            // 10000.
            Api.AdjustRoiAndFps(id, (Int32)RoiOperation.GetRoiForFps, 100000, out value);
            Assert.Equal(10000, value);
            // Sets a 4-row ROI and answers its rate, 100000 / 4 = 25000.
            Api.AdjustRoiAndFps(id, (Int32)RoiOperation.SetRoiForFpsCentered, 4, out value);
            Assert.Equal(25000, value);
            // The same call as above now answers for the 4-row ROI: 25000.
            Api.AdjustRoiAndFps(id, (Int32)RoiOperation.GetRoiForFps, 100000, out value);
            Assert.Equal(25000, value);
            Api.AdjustRoiAndFps(id, (Int32)RoiOperation.GetRoiOffsetCentered, 4, out value);
            // A 4-row ROI centred on 10 rows starts at (10 − 4) / 2 = 3.
            Assert.Equal(3, value);

            // An unknown operation code and a zero-row ROI are both refused.
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.AdjustRoiAndFps(id, 9, 5, out value));
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.AdjustRoiAndFps(id, (Int32)RoiOperation.GetFpsForRoi, 0, out value));
        }
    }
}

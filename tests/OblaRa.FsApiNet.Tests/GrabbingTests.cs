/*
 * Drives grabbing on virtual cameras and checks what each kind of callback delivers: profiles with
 * headers, raw and frame-grabber images, per-layer lines and batches, and the obsolete peak and
 * point-cloud callbacks. It also checks peak detection and dynamic sensor settings. Profiles are
 * separated by empty lines in the points file, and each grab plays them again from the start. A
 * callback is set before StartGrabbing, and results are polled with SpinWait until enough arrive;
 * once a callback is removed, a grab that times out shows nothing more reaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OblaRa.FsApiNet.Model;
using Xunit;

#pragma warning disable CS0618 // the obsolete callbacks are still part of FsApi

namespace OblaRa.FsApiNet.Tests
{
    public class GrabbingTests : VirtualCameraTest
    {
        // Grabs until done() holds or a second has passed (the stand-in plays the profiles once), then stops.
        private bool Grab(string id, Func<bool> done)
        {
            Assert.Equal(CameraStatusCode.Ok, Api.StartGrabbing(id));
            // SpinUntil answers false after the 1000 ms timeout, so false means done never held;
            // grabbing is stopped either way, because a second start on a grabbing camera is
            // refused.
            bool held = SpinWait.SpinUntil(done, 1000);
            Assert.Equal(CameraStatusCode.Ok, Api.StopGrabbing(id));
            return held;
        }

        [Fact]
        public void GrabsProfiles()
        {
            // Two profiles; the point at column 1 has intensity 0 and is left out of the first.
            string id = Connect("p.txt", "0;2;100", "1;3;0", "2;4;50", "", "0;5;80");
            var profiles = new List<(IList<FsApi.Point> Points, FsApi.Header Header)>();
            Assert.Equal(CameraStatusCode.Ok, Api.SetProfileCallback(id, (points, header) => profiles.Add((points, header))));
            Assert.Equal(CameraStatusCode.Ok, Api.StartGrabbing(id));
            Assert.Equal(CameraStatusCode.StartGrabbingFailed, Api.StartGrabbing(id));
            Assert.True(SpinWait.SpinUntil(() => profiles.Count == 2, 1000));
            Assert.Equal(CameraStatusCode.Ok, Api.StopGrabbing(id));

            Assert.Equal(new[] { (0f, 2f, 100f), (2f, 4f, 50f) }, profiles[0].Points.Select(p => (p.X, p.Y, p.Intensity)));
            // ReceptionQueueSize answers 1 for the first of the two profiles and 0 for the last.
            Assert.Equal((0u, 1u), (profiles[0].Header.Index, profiles[0].Header.ReceptionQueueSize));
            Assert.Equal((1u, 0u, 1), (profiles[1].Header.Index, profiles[1].Header.ReceptionQueueSize, profiles[1].Header.Location));
            // PulseWidth is not an enabled field when that parameter was never set;
            // ShapesWhatTheSensorMeasures sets it and sees the bit.
            Assert.True(FsApi.IsBitSet(FsApi.Bit.Location, profiles[1].Header.EnabledFields));
            Assert.False(FsApi.IsBitSet(FsApi.Bit.PulseWidth, profiles[1].Header.EnabledFields));

            Api.RemoveProfileCallback(id);
            // With the callback gone, a full second of grabbing adds no profile, so Grab answers
            // false.
            Assert.False(Grab(id, () => profiles.Count > 2));
        }

        [Fact]
        public void GrabsRawImages()
        {
            // frames 3 wide (largest X + 1) and 5 high (largest Y + 1)
            string id = Connect("r.txt", "0;2;100", "2;4;50", "", "1;1;70");
            var profiles = new List<IList<FsApi.Point>>();
            var frames = new List<byte[]>();
            var grabbed = new List<byte[]>();
            Api.SetProfileCallback(id, (points, header) => profiles.Add(points));
            Assert.Equal(CameraStatusCode.Ok, Api.SetRawImageCallback(id, (image, bytes, header) => frames.Add(image)));
            Assert.Equal(CameraStatusCode.Ok, Api.SetFrameGrabberCallback(id, (image, bytes, frequency) => grabbed.Add(image)));
            // The frame grabber fires once per profile, so two images mean both profiles were
            // played.
            Assert.True(Grab(id, () => grabbed.Count == 2));

            // A raw frame equals the point-to-image conversion of the same profile at 3 × 5.
            Assert.Equal(FsApi.ConvertPointCloudToImage(profiles[1], 3, 5), frames[1]);
            // 3 × 5 = 15 bytes, one per pixel.
            Assert.Equal(15, frames[0].Length);
            Assert.Equal(frames, grabbed);

            Api.RemoveRawImageCallback(id);
            Api.RemoveFrameGrabberCallback(id);
            // The second grab replays both profiles, bringing the count to 4, while the removed
            // image callbacks stay at 2.
            Assert.True(Grab(id, () => profiles.Count == 4));
            Assert.Equal((2, 2), (frames.Count, grabbed.Count));
        }

        [Fact]
        public void GrabsLinesAndBatchesPerLayer()
        {
            // column 0 holds three points, column 1 none
            string id = Connect("l.txt", "0;3;50", "0;1;50", "0;2;90", "2;4;10", "", "1;6;30");
            var lines = new Dictionary<int, float[]>();
            var batches = new List<(float[] Z, int LineLength, int BatchLength, IList<FsApi.Header> Headers)>();
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.SetLineSortingOrder(id, (SortingOrder)4));
            // Top to bottom puts the smallest Y of a column in layer 0: column 0's Y values of 3,
            // 1 and 2 go to layers 2, 0 and 1.
            Assert.Equal(CameraStatusCode.Ok, Api.SetLineSortingOrder(id, SortingOrder.FromTopToBottom));
            for (int layer = 0; layer < 2; layer++)
            {
                // TryAdd keeps the first line each layer receives, the one from the first profile.
                Assert.Equal(CameraStatusCode.Ok, Api.SetLineCallback(id, layer, (layerId, z, intensity, length, xStep, header) => lines.TryAdd(layerId, z)));
            }
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.SetLineCallback(id, 10, (layerId, z, intensity, length, xStep, header) => { }));
            Assert.Equal(CameraStatusCode.Ok, Api.SetBatchCallback(id, 0, (layerId, z, intensity, length, count, xStep, headers) => batches.Add((z, length, count, headers))));
            Assert.True(Grab(id, () => batches.Count == 1));

            float none = FsApi.NoMeasurement;
            // Each line has one entry per column 0 to 2; column 2 has only one point, so layer 1
            // gets nothing there.
            Assert.Equal(new[] { 1f, none, 4f }, lines[0]);
            Assert.Equal(new[] { 2f, none, none }, lines[1]);
            // The batch joins layer 0 of both profiles, {1, none, 4} then {none, 6, none}, into
            // one array.
            Assert.Equal(new[] { 1f, none, 4f, none, 6f, none }, batches[0].Z);
            Assert.Equal((3, 2), (batches[0].LineLength, batches[0].BatchLength));
            Assert.Equal(new[] { 0u, 1u }, batches[0].Headers.Select(h => h.Index));

            Api.RemoveLineCallback(id);
            Api.RemoveBatchCallback(id);
            lines.Clear();
            // lines is cleared so that any line from this grab would show; the grab must time out.
            Assert.False(Grab(id, () => lines.Count > 0 || batches.Count > 1));
        }

        [Fact]
        public void GrabsThroughTheObsoleteCallbacks()
        {
            // The Y of 4.5 checks that fractional heights pass through unchanged.
            string id = Connect("o.txt", "0;2;100", "1;3;0", "2;4.5;50");
            var peaks = new List<FsApi.Peak>();
            var cloud = new List<FsApi.Point>();
            Assert.Equal(CameraStatusCode.Ok, Api.SetPeakGrabberCallback(id, (grabbed, left, frequency, index) => peaks.AddRange(grabbed)));
            Assert.Equal(CameraStatusCode.Ok, Api.SetPointCloudCallback(id, (grabbed, left, frequency, index) => cloud.AddRange(grabbed)));
            Assert.True(Grab(id, () => peaks.Count > 0 && cloud.Count > 0));

            Assert.Equal(new[] { (0f, 2f, 100f), (2f, 4.5f, 50f) }, cloud.Select(p => (p.X, p.Y, p.Intensity)));
            // Peaks carry the same points as the cloud; their X needs a cast to float to compare.
            Assert.Equal(cloud.Select(p => (p.X, p.Y, p.Intensity)), peaks.Select(p => ((float)p.X, p.Y, p.Intensity)));

            Api.RemovePeakGrabberCallback(id);
            Api.RemovePointCloudCallback(id);
            // Each callback got 2 points from the one profile, so more than 2 would mean a removed
            // callback still fired.
            Assert.False(Grab(id, () => peaks.Count > 2 || cloud.Count > 2));
        }

        [Fact]
        public void ShapesWhatTheSensorMeasures()
        {
            string id = Connect("s.txt", "0;1;100", "1;1;20", "", "0;1;100", "", "0;1;100");
            var profiles = new List<(IList<FsApi.Point> Points, FsApi.Header Header)>();
            Api.SetProfileCallback(id, (points, header) => profiles.Add((points, header)));
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.SetPeakDetectionParameters(id, (MaterialType)3, DetectionSensitivity.BestAccuracy));
            Assert.Equal(CameraStatusCode.Ok, Api.SetPeakDetectionParameters(id, MaterialType.Opaque, DetectionSensitivity.BestAccuracy));
            Api.SetParameter(id, "PulseWidth", 5f);
            var sets = new[] { new FsApi.DynSensorControl(1, 0, 0, 12.5f) };
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.DynamicSensorCtrlParameters(id, -1, sets));
            // With one control set, the PulseWidth of 5 holds for the first profile and 12.5
            // applies from the second on.
            Assert.Equal(CameraStatusCode.Ok, Api.DynamicSensorCtrlParameters(id, 1, sets));
            Assert.True(Grab(id, () => profiles.Count == 3));

            Assert.Single(profiles[0].Points); // 20 is below a quarter of 100
            Assert.Equal(new[] { 5f, 12.5f, 12.5f }, profiles.Select(p => p.Header.PulseWidth));
            Assert.True(FsApi.IsBitSet(FsApi.Bit.PulseWidth, profiles[0].Header.EnabledFields));
        }

        [Fact]
        public void TurnsPeaksAndPointCloudsIntoImages()
        {
            string id = Connect("i.txt", "0;2;100", "1;3;0", "2;4;50");
            var peaks = new List<FsApi.Peak>();
            byte[] frame = null;
            Api.SetPeakGrabberCallback(id, (grabbed, left, frequency, index) => peaks.AddRange(grabbed));
            Api.SetRawImageCallback(id, (image, bytes, header) => frame = image);
            Assert.True(Grab(id, () => frame != null));

            // The peaks from one profile convert to the same 3 × 5 image the raw callback
            // delivered.
            Assert.Equal(frame, FsApi.ConvertPeakDataToImage(peaks, 3, 5));
            // Empty input gives null, not a blank image.
            Assert.Null(FsApi.ConvertPeakDataToImage(new List<FsApi.Peak>(), 3, 5));
            Assert.Null(FsApi.ConvertPointCloudToImage(new List<FsApi.Point>(), 3, 5));
        }
    }
}

/*
 * Checks FsApi's calibration calls against a virtual camera built from a points file. It covers
 * converting pixels to micrometres with the x and z factors written to flash, and reading those
 * factors and a user data block back from flash. It also covers field calibration against known
 * groove sizes and intensity calibration over a set number of profiles. Each test connects one
 * camera through Connect and calls the API in the order it needs, first asserting the code a call
 * answers when its earlier step has not run yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OblaRa.FsApiNet.Model;
using Xunit;

namespace OblaRa.FsApiNet.Tests
{
    // A calibration file, for the stand-in, holds micrometres a pixel.
    public class CalibrationTests : VirtualCameraTest
    {
        [Fact]
        public void ConvertsPixelsToMicrometers()
        {
            string id = Connect("c.txt", "1;2;30");
            Assert.Equal(CameraStatusCode.CameraErrorSensorCalibrationFileNotSet, Api.ConvertPixelsToMicrometers(id, 10, 20, out float x, out float z));
            // This test asserts only the conversion that follows, not the writer's own answer.
            Api.CalibrationFlashWriter(id, Write("x.cal", "2.5"), Write("z.cal", "0.5"), 1, "FS-1");
            Assert.Equal(CameraStatusCode.Ok, Api.ConvertPixelsToMicrometers(id, 10, 20, out x, out z));
            // 10 pixels × 2.5 µm from x.cal = 25, and 20 pixels × 0.5 µm from z.cal = 10.
            Assert.Equal((25f, 10f), (x, z));
        }

        [Fact]
        public void KeepsTheCalibrationInFlash()
        {
            string id = Connect("c.txt", "1;2;30");
            string x = Path.Combine(Folder, "x.out"), z = Path.Combine(Folder, "z.out");
            Assert.Equal(CameraStatusCode.CameraErrorUninitializedFlash, Api.CalibrationFlashReader(id, x, z));
            // x.out does not exist yet, so using it as the x source answers FileNotFound; a
            // negative factor is refused as an invalid calibration file.
            Assert.Equal(CameraStatusCode.CameraErrorFileNotFound, Api.CalibrationFlashWriter(id, x, Write("z.cal", "0.5"), 1, "FS-9"));
            Assert.Equal(CameraStatusCode.CameraErrorInvalidCalibrationFile, Api.CalibrationFlashWriter(id, Write("x.cal", "-1"), Write("z.cal", "0.5"), 1, "FS-9"));

            Assert.Equal(CameraStatusCode.Ok, Api.CalibrationFlashWriter(id, Write("x.cal", "2.5"), Write("z.cal", "0.5"), 1, "FS-9"));
            // Writing calibration also sets the serial number the camera reports, in place of the
            // one taken from the file name.
            Api.GetSerialNumber(id, out string serial);
            Assert.Equal("FS-9", serial);
            Assert.Equal(CameraStatusCode.Ok, Api.CalibrationFlashReader(id, x, z));
            // The reader copies both factors out as text; Trim drops any line end the files carry.
            Assert.Equal(("2.5", "0.5"), (File.ReadAllText(x).Trim(), File.ReadAllText(z).Trim()));
        }

        [Fact]
        public void KeepsUserDataInFlash()
        {
            string id = Connect("d.txt", "1;2;30");
            // User data flash starts uninitialized, just as calibration flash does.
            Assert.Equal(CameraStatusCode.CameraErrorUninitializedFlash, Api.ReadSensorData(id, out byte[] data, out Int32 length));
            byte[] written = { 1, 2, 3, 250 };
            Assert.Equal(CameraStatusCode.Ok, Api.WriteToSensorFlash(id, written, written.Length));
            Assert.Equal(CameraStatusCode.Ok, Api.ReadSensorData(id, out data, out length));
            Assert.Equal(written, data);
            Assert.Equal(4, length);
            // A 4096-byte block is over the flash limit, while the 4-byte block above was
            // accepted.
            Assert.Equal(CameraStatusCode.CameraErrorFlashDataLengthExceeded, Api.WriteToSensorFlash(id, new byte[4096], 4096));
        }

        [Fact]
        public void CalibratesInTheField()
        {
            // columns 0 to 2 step 4 pixels, columns 3 to 5 step 6; column 0 differs between the profiles
            string id = Connect("f.txt", "0;10;100", "1;10;100", "2;14;100", "3;10;100", "4;10;100", "5;16;100", "",
                                         "0;12;100", "1;10;100", "2;14;100", "3;10;100", "4;10;100", "5;16;100");
            // z.cal gives 2 µm a pixel, so every Z result below is twice its pixel value.
            string x = Write("x.cal", "1"), z = Write("z.cal", "2"), saved = Path.Combine(Folder, "field.cal");
            // Saving before a field calibration has run has nothing to save.
            Assert.Equal(CameraStatusCode.CameraErrorSensorCalibrationFileNotSet, Api.FieldCalibrationSave(id, saved));

            var results = new FsApi.FieldCalibrationResults();
            Assert.Equal(CameraStatusCode.Ok, Api.FieldCalibrationStart(id, x, z, new List<double> { 10, 15 }, ref results));
            // Groove 1 spans columns 0 to 2: 14 − 10 = 4 pixels × 2 = 8 µm; groove 2 spans columns
            // 3 to 5: 6 × 2 = 12 µm.
            Assert.Equal(new[] { 8.0, 12.0 }, results.grooveMeasurements.Take((int)results.numOfGrooveMeasurements));
            // Known size over measured size: 10 / 8 = 1.25, and 15 / 12 gives the same.
            Assert.Equal(1.25, results.calculatedGrooveCorrection, 9);
            // Column 0 reads 10 then 12 pixels, averaging 11 × 2 = 22 µm; its one-pixel spread, 2
            // µm, is the maximum, and the columns that never change give 0.
            Assert.Equal((22.0, 2.0, 0.0, 100.0), (results.profileZValues[0], results.maximumStd, results.minimumStd, results.averageIntensity));

            Assert.Equal(CameraStatusCode.Ok, Api.FieldCalibrationSave(id, saved));
            // The saved factor is the z factor times the correction: 2 × 1.25 = 2.5.
            Assert.Equal("2.5", File.ReadAllText(saved).Trim());
        }

        [Fact]
        public void CalibratesIntensity()
        {
            // column 0 is twice as bright as column 1
            string id = Connect("i.txt", "0;1;100", "1;1;50", "", "0;2;100", "1;2;50");
            string x = Write("x.cal", "1"), z = Write("z.cal", "1"), progress = Path.Combine(Folder, "progress.pgm");
            string corrected = Path.Combine(Folder, "corrected.pgm"), saved = Path.Combine(Folder, "intensity.txt");
            // Zero profiles is refused; 2 uses both profiles in i.txt.
            Assert.Equal(CameraStatusCode.CameraErrorParamValueInvalid, Api.IntensityCalibrationStart(id, x, z, "", false, 0));
            Assert.Equal(CameraStatusCode.Ok, Api.IntensityCalibrationStart(id, x, z, "", false, 2));
            // Saving answers false while the calibration has not been stopped.
            Assert.False(Api.IntensityCalibrationSave(id, saved));

            // Each progress call takes one more profile: 1 of 2, then 2 of 2, and it stays at 1.0
            // once both are in.
            Assert.Equal(new[] { 0.5, 1.0, 1.0 }, new[] { 1, 2, 3 }.Select(i => Api.IntensityCalibrationProgress(id, progress)));
            Assert.True(File.Exists(progress));
            Api.IntensityCalibrationStop(id, corrected);
            // The last six bytes are the pixels of the 2-wide, 3-high corrected image: row 0 has
            // no point, and rows 1 and 2 hold both columns lifted to 150, as 100 × 1.5 and 50 × 3.
            Assert.Equal(new byte[] { 0, 0, 150, 150, 150, 150 }, File.ReadAllBytes(corrected)[^6..]);
            Assert.True(Api.IntensityCalibrationSave(id, saved));
            // One factor per column, one to a line.
            Assert.Equal(new[] { "1.5", "3" }, File.ReadAllLines(saved));
        }
    }
}

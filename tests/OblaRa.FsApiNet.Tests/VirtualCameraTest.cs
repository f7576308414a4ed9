using System;
using System.Collections.Generic;
using System.IO;
using OblaRa.FsApiNet.Model;
using Xunit;

// The stand-in's cameras are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaRa.FsApiNet.Tests
{
    // Each test writes its files to a folder of its own and ends with FsApi.Close, which forgets every camera.
    public abstract class VirtualCameraTest : IDisposable
    {
        protected readonly FsApi Api = new FsApi();
        /// <summary>
        /// xUnit makes an instance per test, so each test gets a new temporary folder.
        /// </summary>
        protected readonly string Folder = Directory.CreateTempSubdirectory("fsapi").FullName;

        protected string Write(string name, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        // Adds the points as a virtual camera, connects it and answers its id.
        protected string Connect(string name, params string[] points)
        {
            Assert.Equal(CameraStatusCode.Ok, Api.UseVirtualCamera(Write(name, points)));
            Int32 count = 0;
            // The id taken is the last one listed, which must be the camera just added.
            Api.Discover(ref count, out List<string> cameraIds, 1000);
            Assert.Equal(CameraStatusCode.Ok, Api.Connect(cameraIds[count - 1], "127.0.0.1"));
            return cameraIds[count - 1];
        }

        public void Dispose()
        {
            // Close comes first so that no camera is left for the next test.
            Api.Close();
            Directory.Delete(Folder, true);
        }
    }
}

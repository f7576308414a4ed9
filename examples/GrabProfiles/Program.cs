/*
 * Sets up a virtual camera from points.txt beside the executable, connects the first camera
 * discovered and prints each grabbed profile from a callback. The main thread blocks on an event
 * that the callback sets, then stops grabbing and closes the API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OblaRa.FsApiNet.Model;

namespace GrabProfiles
{
    // Finds the virtual camera of points.txt, connects it and prints each profile it grabs.
    public static class Program
    {
        public static void Main()
        {
            var api = new FsApi();
            api.UseVirtualCamera(Path.Combine(AppContext.BaseDirectory, "points.txt"));
            Int32 count = 0;
            api.Discover(ref count, out List<string> cameraIds, 1000);
            // Only the first discovered camera is used.
            string id = cameraIds[0];
            Console.WriteLine($"camera {id}: {api.Connect(id, "127.0.0.1")}");

            var lastProfile = new ManualResetEventSlim();
            api.SetProfileCallback(id, (profile, header) =>
            {
                Console.WriteLine($"profile {header.Index}: " + string.Join(" ", profile.Select(p => $"({p.X}, {p.Y}, {p.Intensity})")));
                // An empty reception queue is taken to mean the last profile has arrived.
                if (header.ReceptionQueueSize == 0) { lastProfile.Set(); }
            });
            api.StartGrabbing(id);
            // Waits at most 5000 ms, so grabbing stops even if the event is never set.
            lastProfile.Wait(5000);
            api.StopGrabbing(id);
            api.Close();
        }
    }
}

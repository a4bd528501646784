using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// Starts stubs/bacnet-device/device.js (the stand-in BACnet/IP device) on loopback and stops it again
    /// </summary>
    public sealed class StandInDevices : IDisposable
    {
        readonly Dictionary<uint, Process> devices = new Dictionary<uint, Process>();

        public static string RepositoryDirectory
        {
            get
            {
                // The walk starts at the test binary directory and climbs until it reaches the
                // folder that holds the stub script.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "bacnet-device", "device.js")))
                {
                    // BaseDirectory ends with a separator, and GetDirectoryName of "a\b\" is
                    // "a\b". Without the trim, the first step would not climb at all.
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                }
                return dir;
            }
        }

        public void Start(uint instance, int port, string name, string broadcast = "127.255.255.255", string options = "")
        {
            ProcessStartInfo psi = new ProcessStartInfo("node", string.Format("device.js --port {0} --instance {1} --name \"{2}\" --broadcast {3} {4}", port, instance, name, broadcast, options));
            psi.WorkingDirectory = Path.Combine(RepositoryDirectory, "stubs", "bacnet-device");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            // This blocks until the stub prints its first line, so callers continue only after the
            // device reports "listening". A null line means the process closed its output without
            // printing anything.
            string line = p.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
            {
                throw new InvalidOperationException("the stand-in device did not start: " + line);
            }
            devices[instance] = p;
        }

        public void Stop(uint instance)
        {
            Process p;
            if (devices.TryGetValue(instance, out p))
            {
                devices.Remove(instance);
                p.Kill();
                p.WaitForExit();
            }
        }

        public void Dispose()
        {
            // The keys are copied first because Stop removes entries, and removing during direct
            // enumeration of the dictionary would throw.
            foreach (uint instance in new List<uint>(devices.Keys))
            {
                Stop(instance);
            }
        }
    }
}

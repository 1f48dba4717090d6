using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaLin.Tests
{
    /// <summary>A device on a fresh storage folder, driven as a user would drive it.</summary>
    public sealed class Phone : IDisposable
    {
        public string Storage { get; } = Path.Combine(Path.GetTempPath(), "solvalin-" + Guid.NewGuid().ToString("N"));
        public Device.Device Device { get; }
        public string Screen { get; private set; }

        public Phone(params string[] config) : this(null, config) { }

        /// <summary>A phone paired with the Bluetooth device of this name.</summary>
        public Phone(string paired, string[] config)
        {
            Device = new Device.Device(Storage, pairedDevice: paired);
            if (config.Length > 0) Configure(config);
        }

        public string DaldaRix => Path.Combine(Storage, "DaldaRix");

        /// <summary>A K-Config.txt already set up by an earlier registration, with these NAME=value settings.</summary>
        public void Configure(params string[] settings)
        {
            Directory.CreateDirectory(DaldaRix);
            string text = string.Concat(settings.Select(s => s.Substring(0, s.IndexOf('=')) + ":\"" + s.Substring(s.IndexOf('=') + 1) + "\",\r\n"));
            File.WriteAllText(Path.Combine(DaldaRix, "K-Config.txt"), text);
        }

        public string Config(string name) => SelteTia.SelteTia.GetConfigSetting(name);

        /// <summary>A job chosen earlier in the Job Manager: its job file, and the current job in Job.preferences.</summary>
        public string Job(string job)
        {
            Directory.CreateDirectory(Path.Combine(DaldaRix, "MobileData", job));
            Directory.CreateDirectory(Path.Combine(Storage, ".device-data", "shared_prefs"));
            File.WriteAllText(Path.Combine(Storage, ".device-data", "shared_prefs", "Job.preferences.json"), "{\"CurrentJob\":[\"string\",\"" + job + "\"]}");
            string jfl = Path.Combine(DaldaRix, "MobileData", job, job + ".JFL");
            File.AppendAllText(jfl, "");
            return jfl;
        }

        /// <summary>A form in Forms/, one field line a line.</summary>
        public void Form(string name, params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(DaldaRix, "Forms"));
            File.WriteAllText(Path.Combine(DaldaRix, "Forms", name + ".JSN"), string.Concat(lines.Select(l => l + ",\r\n")));
        }

        public string Start() => Screen = Device.Start();

        public string Do(params string[] commands)
        {
            foreach (var c in commands) Screen = Device.Run(c);
            return Screen;
        }

        public string Activity => Device.Current?.GetType().Name;

        public void Dispose()
        {
            try { Directory.Delete(Storage, true); } catch { }
        }
    }
}

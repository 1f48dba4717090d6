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

using System;
using System.Collections.Generic;
using VelmeRio.Core;

namespace VelmeRio
{
    /// <summary>A named combination of scan settings, optionally bound to one device.</summary>
    internal class ScanProfile
    {
        public string Name { get; set; }
        public PaperSource Source { get; set; } = PaperSource.Feeder;
        public ColorMode Color { get; set; } = ColorMode.Gray;
        public int Dpi { get; set; } = 200;
        public PaperSize Paper { get; set; } = PaperSize.A4;
        public bool DriverUi { get; set; }
        public string DeviceKey { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceUuid { get; set; }
        public BackendKind DeviceBackend { get; set; }

        /// <summary>Bound to a device; unbinding clears DeviceKey.</summary>
        public bool HasDevice { get { return !string.IsNullOrEmpty(DeviceKey); } }

        public string Serialize()
        {
            return DeviceRecord.Pack(Name, Source.ToString(), Color.ToString(), Dpi.ToString(), Paper.ToString(), DriverUi ? "1" : "0",
                DeviceBackend.ToString(), DeviceKey, DeviceId, DeviceName, DeviceUuid);
        }

        /// <summary>Null when the text is not a whole profile.</summary>
        public static ScanProfile Parse(string text)
        {
            List<string> f = DeviceRecord.Unpack(text);
            PaperSource src; ColorMode col; PaperSize paper; BackendKind backend; int dpi;
            if (f.Count != 11 || f[0].Trim().Length == 0 || !DeviceRecord.TryEnum(f[1], out src) || !DeviceRecord.TryEnum(f[2], out col)
                || !int.TryParse(f[3], out dpi) || dpi <= 0 || !DeviceRecord.TryEnum(f[4], out paper) || (f[5] != "0" && f[5] != "1")
                || !DeviceRecord.TryEnum(f[6], out backend)) return null;
            return new ScanProfile
            {
                Name = f[0], Source = src, Color = col, Dpi = dpi, Paper = paper, DriverUi = f[5] == "1", DeviceBackend = backend,
                DeviceKey = DeviceRecord.OrNull(f[7]), DeviceId = DeviceRecord.OrNull(f[8]), DeviceName = DeviceRecord.OrNull(f[9]), DeviceUuid = DeviceRecord.OrNull(f[10])
            };
        }

        /// <summary>True when the settings (and, for a bound profile, the device) are the profile's own.
        /// A device matches by Key first and then by Id, as ApplyProfile picks it.</summary>
        public bool Matches(ScanSettings s, ScanDevice device)
        {
            if (s.Source != Source || s.Color != Color || s.Dpi != Dpi || s.Paper != Paper || s.ShowDriverUi != DriverUi) return false;
            if (!HasDevice) return true;
            return device != null && (device.Key == DeviceKey || device.Id == DeviceId);
        }

        /// <summary>Takes the settings, and binds to the device; a null device leaves the profile unbound.</summary>
        public void TakeFrom(ScanSettings s, ScanDevice device)
        {
            Source = s.Source; Color = s.Color; Dpi = s.Dpi; Paper = s.Paper; DriverUi = s.ShowDriverUi;
            DeviceKey = device == null ? null : device.Key;
            DeviceId = device == null ? null : device.Id;
            DeviceName = device == null ? null : device.Name;
            DeviceUuid = device == null ? null : device.Uuid;
            if (device != null) DeviceBackend = device.Backend;
        }

        /// <summary>The remembered device, shown while it has not been seen in this run.</summary>
        public ScanDevice DeviceStub()
        {
            return new ScanDevice { Backend = DeviceBackend, Id = DeviceId, Uuid = DeviceUuid, Name = DeviceName, Pending = true };
        }
    }
}

/*
 * Exposes one light as a driver entity that always has a dimmer, plus either emulated Kelvin and
 * hue/saturation controls or a real Kelvin control, chosen from the module string. Each command
 * updates its displayed property at once and edits a shared pending WizAction under _lock. A
 * one-shot 150 ms timer then hands that merged action to the send delegate. Device state arrives
 * through Update and is ignored while an action is pending or within 3 s of the last command or
 * send. Property notifications are only published after MarkAttached has been called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace GalroRen
{
    // One per light.
    // Registers ONLY capabilities the module has:
    //   - brightness   every light          -> Dimmer on/off/level
    //   - colour temp  tunable white        -> ColorTemperature "Kelvin"
    //   - colour       RGB lights           -> emulated Kelvin + Color Hue/Saturation/HSV
    // Tunable lights are BOTH: brightness + colour temp in one entity.
    public sealed class WizNativeLight : ReflectedAttributeDriverEntity
    {
        private readonly string _key;                 // light key
        private readonly WizSink _send;
        private readonly bool _colour;                // RGB (or unknown module): emulated CT + HS colour
        private readonly bool _white;                 // tunable white, RGB, or unknown module
        private readonly object _lock = new object();

        // Send-side payload merging: only the final level/colour within the window is sent.
        private const int MergeMs = 150;
        private const int StartupGuardMs = 20000;
        private const int HoldFeedbackMs = 3000;      // feedback suppressed after a command
        private bool _attached;
        private DateTime _attachedAt = DateTime.MinValue;
        private DateTime _lastCmdAt = DateTime.MinValue;
        private Timer _mergeTimer;
        private WizAction _pending;
        private bool _armed;
        private readonly DimmerPart _dimmer;
        private readonly TempPart _temp;          // real Kelvin (tunable white only)
        private readonly EmuTempPart _emuTemp;    // emulated Kelvin on RGB
        private readonly ColourPart _hs;          // H+S colour (colour only)

        internal WizNativeLight(string controllerId, string key, string module, WizSink send)
            : base(controllerId)
        {
            _key = key;
            _send = send;
            // A null module is treated as empty, and an empty module gets the colour parts.
            // Example: a module containing "TW" but not "RGB" gets only TempPart; one containing
            // "RGB" gets EmuTempPart and ColourPart.
            string mod = (module ?? "").ToUpperInvariant();
            bool unknown = mod.Length == 0;
            _colour = unknown || mod.Contains("RGB");
            _white = unknown || _colour || mod.Contains("TW"); // RGB lights dim too; also fallback

            _dimmer = new DimmerPart(this);
            RegisterObjectWithAttributes(_dimmer);                 // every light is dimmable
            // Colour lights never get a real TempPart, and a module with neither "RGB" nor "TW"
            // gets only the dimmer. Any part not created stays null, which is why Update
            // null-checks each one.
            if (_colour)
            {
                _emuTemp = new EmuTempPart(this);
                RegisterObjectWithAttributes(_emuTemp);            // emulated Kelvin on RGB
                _hs = new ColourPart(this);
                RegisterObjectWithAttributes(_hs);                 // HS sliders
            }
            else if (_white)
            {
                _temp = new TempPart(this);                        // tunable white: a real Kelvin level
                RegisterObjectWithAttributes(_temp);
            }
        }

        // Off-commands arriving shortly after attach are boot artefacts and are ignored
        // by the dimmer during the startup guard window.
        internal void MarkAttached()
        {
            // Setting _attachedAt starts the 20 s startup guard; any exception from the
            // definition-changed event is swallowed.
            lock (_lock) { _attached = true; _attachedAt = DateTime.UtcNow; }
            try { RaiseDefinitionChangedEvent(); } catch { }
        }

        private bool InStartupGuard()
        {
            // Before MarkAttached, _attachedAt is MinValue, so the difference is huge and the
            // guard is off.
            return (DateTime.UtcNow - _attachedAt).TotalMilliseconds < StartupGuardMs;
        }

        internal void Update(WizState s)
        {
            if (s == null) return;
            lock (_lock)
            {
                // a) A command is still pending: don't let device feedback fight it.
                if (_pending != null) return;
                // b) Just commanded: hold the commanded value for a few seconds so lagging
                //    feedback doesn't snap it back.
                if ((DateTime.UtcNow - _lastCmdAt).TotalMilliseconds < HoldFeedbackMs) return;

                // Dimmer: off -> 0, on -> clamp 10..100 -> 0.10..1.0.
                double level = s.On ? Math.Max(0.1, Math.Min(1.0, s.Dimming / 100.0)) : 0.0;
                _dimmer.Show(level);
                // Colour mode means the state carries RGB and no positive Kelvin; in that case the
                // emulated Kelvin shows 0.
                bool colourMode = s.HasRgb && s.Temp <= 0;
                if (_emuTemp != null) _emuTemp.Show(colourMode ? 0 : s.Temp);
                // The real Kelvin is shown only for a positive value, and TempPart.Show also
                // ignores anything below 2200.
                if (_temp != null && s.Temp > 0) _temp.Show(s.Temp);
                if (_hs != null)
                {
                    if (colourMode) // colour mode: show hue/saturation from the RGB value
                    {
                        // Only hue and saturation are recovered from the RGB triple; its
                        // brightness is discarded.
                        double h, sa; RgbToHs(s.R, s.G, s.B, out h, out sa);
                        _hs.Show(h, sa);
                    }
                    else _hs.ShowWhite();
                }
            }
        }

        private void Publish(string id, DriverEntityValue value)
        {
            // Before attach, property changes are still stored on the parts but not announced;
            // notification failures are swallowed.
            if (!_attached) return;
            try { NotifyPropertyChanged(id, value); } catch { }
        }

        private void Queue(Action<WizAction> change)
        {
            lock (_lock)
            {
                // Changes made within one window all mutate the same action, so later fields
                // overwrite earlier ones. Example: setLevel 0.3 and then 0.6 within 150 ms send a
                // single action with Dimming 60.
                if (_pending == null) _pending = new WizAction();
                change(_pending);
                // Every queued change restarts the 3 s feedback hold used by Update.
                _lastCmdAt = DateTime.UtcNow;
                // The timer is armed only by the first change of a window, so the flush happens
                // 150 ms after that first change, not after the last one. The same Timer instance
                // is reused through Change.
                if (!_armed)
                {
                    _armed = true;
                    if (_mergeTimer == null) _mergeTimer = new Timer(Flush, null, MergeMs, Timeout.Infinite);
                    else _mergeTimer.Change(MergeMs, Timeout.Infinite);
                }
            }
        }

        private void Flush(object state)
        {
            WizAction action;
            lock (_lock)
            {
                // The pending action is detached under the lock so that new commands start a fresh
                // action while this one is sent outside the lock. The hold is restarted from the
                // send time.
                action = _pending; _pending = null; _armed = false;
                _lastCmdAt = DateTime.UtcNow;
            }
            if (action == null) return;
            // If the send throws, the exception is swallowed and this action is not queued again.
            try { _send(_key, action, null); } catch { }
        }

        // 0 -> off; >0 clamped 10..100.
        internal static void SetBrightness(WizAction a, double level)
        {
            // Turning off also clears Dimming, so a level merged earlier in the window is not sent
            // with power off.
            if (level <= 0) { a.Power = false; a.Dimming = null; return; }
            a.Power = true;
            // Any positive level is sent as 10..100. Example: 0.004 rounds to 0 and is raised to
            // 10; 0.5 becomes 50.
            a.Dimming = Math.Max(10, Math.Min(100, (int)Math.Round(level * 100)));
        }

        internal static void HsToRgb(double h, double s, out int r, out int g, out int b)
        {
            // The hue is wrapped into [0,1) and split into six sectors, with value fixed at 1, so
            // the largest channel is always 255. Example: h=0.5, s=1 gives hh=3, i=3 and f=0,
            // which yields (0,255,255); h=1.0 wraps to 0, which is red.
            double hh = (h - Math.Floor(h)) * 6.0;
            int i = (int)Math.Floor(hh);
            double f = hh - i;
            double p = 1 - s, q = 1 - s * f, t = 1 - s * (1 - f);
            double R, G, B;
            switch (i % 6)
            {
                case 0: R = 1; G = t; B = p; break;
                case 1: R = q; G = 1; B = p; break;
                case 2: R = p; G = 1; B = t; break;
                case 3: R = p; G = q; B = 1; break;
                case 4: R = t; G = p; B = 1; break;
                default: R = 1; G = p; B = q; break;
            }
            r = (int)Math.Round(R * 255); g = (int)Math.Round(G * 255); b = (int)Math.Round(B * 255);
        }

        internal static void RgbToHs(int r, int g, int b, out double h, out double s)
        {
            // This is the inverse of HsToRgb; hue and saturation come out as 0..1.
            double R = r / 255.0, G = g / 255.0, B = b / 255.0;
            double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            double d = max - min;
            // Black gives s=0, and any grey gives h=0 because d is 0.
            s = max <= 0 ? 0 : d / max;
            double hh;
            if (d <= 0) hh = 0;
            else if (max == R) hh = ((G - B) / d) % 6;
            else if (max == G) hh = (B - R) / d + 2;
            else hh = (R - G) / d + 4;
            hh /= 6.0;
            // The red sector goes negative when B exceeds G. Example: (255,0,128) gives about
            // -0.084, which wraps to about 0.916.
            if (hh < 0) hh += 1;
            h = hh;
        }

        // Dimmer entity: level 0..1 on a relative range with step 0.01.
        private sealed class DimmerPart
        {
            private readonly WizNativeLight _light;
            /// <summary>
            /// The relative range lets level move in 0.01 steps.
            /// </summary>
            internal DimmerPart(WizNativeLight light) { _light = light; LevelRange = new DriverEntityValueRelativeRange(0.01); }

            [EntityProperty(Id = "lightDimmer:levelRange")]
            public DriverEntityValueRelativeRange LevelRange { get; private set; }

            [EntityProperty(Id = "lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
            public double Level { get; private set; }

            [EntityCommand(Id = "lightDimmer:setLevel")]
            public void SetLevel([EntityParameter(RangeMinimum = 0.0, RangeMaximum = 1.0, RangeStepSize = 0.01)] double level)
            {
                if (level < 0) level = 0;
                if (level > 1) level = 1;
                // During the first 20 s after attach, requests of 0 or 0.01 are dropped entirely.
                // Later, 0 turns the light off and 0.01 is sent as Dimming 10.
                if (level <= 0.011 && _light.InStartupGuard()) return;             // boot artefact: no change
                // The display is updated before the command is queued, and the feedback hold then
                // keeps it from snapping back.
                Show(level);
                _light.Queue(a => SetBrightness(a, level));
            }

            internal void Show(double level)
            {
                // Changes under 0.0001 are not republished.
                if (Math.Abs(Level - level) < 0.0001) return;
                Level = level;
                _light.Publish("lightDimmer:level", new DriverEntityValue(level));
            }
        }

        // Tunable white: real Kelvin level, 2200-6500.
        private sealed class TempPart
        {
            private readonly WizNativeLight _light;
            /// <summary>
            /// The level shows 2700 until a command or feedback sets it.
            /// </summary>
            internal TempPart(WizNativeLight light) { _light = light; Range = new DriverEntityValueRange(2200.0, 6500.0, 1.0); Level = 2700; }

            [EntityProperty(Id = "lightColorTemperature:range", Units = "Kelvin")]
            public DriverEntityValueRange Range { get; private set; }

            [EntityProperty(Id = "lightColorTemperature:level", RangeProperty = "lightColorTemperature:range", Units = "Kelvin")]
            public long Level { get; private set; }

            [EntityCommand(Id = "lightColorTemperature:setLevel")]
            public void SetLevel([EntityParameter(RangeProperty = "lightColorTemperature:range", Units = "Kelvin")] long level)
            {
                // Out-of-range requests are clamped. Example: 9000 becomes 6500 and 1500 becomes
                // 2200.
                int k = (int)Math.Max(2200, Math.Min(6500, level));
                Show(k);
                // Clearing HasRgb makes a colour change merged in the same window give way to the
                // Kelvin.
                _light.Queue(a => { a.Power = true; a.Temp = k; a.HasRgb = false; });
            }

            internal void Show(int k)
            {
                // A zero or low Kelvin from feedback leaves the last shown value in place.
                if (k < 2200 || Level == k) return;   // ignore clears
                Level = k;
                _light.Publish("lightColorTemperature:level", new DriverEntityValue((long)k));
            }
        }

        // RGB: emulated colour temperature. 0 = colour mode (no Kelvin); a set level is
        // clamped to 2200-6500 and switches the light back to white.
        private sealed class EmuTempPart
        {
            private readonly WizNativeLight _light;
            /// <summary>
            /// The range starts at 0 so that the level can report colour mode as 0, although only
            /// 2200 to 6500 is ever sent.
            /// </summary>
            internal EmuTempPart(WizNativeLight light) { _light = light; Range = new DriverEntityValueRange(0.0, 6500.0, 1.0); Level = 0; }

            [EntityProperty(Id = "lightEmulatedColorTemperature:range", Units = "Kelvin")]
            public DriverEntityValueRange Range { get; private set; }

            [EntityProperty(Id = "lightEmulatedColorTemperature:level", RangeProperty = "lightEmulatedColorTemperature:range", Units = "Kelvin")]
            public long Level { get; private set; }

            [EntityCommand(Id = "lightEmulatedColorTemperature:setLevel")]
            public void SetLevel([EntityParameter(RangeProperty = "lightEmulatedColorTemperature:range", Units = "Kelvin")] long level)
            {
                // A 0 request is ignored, so colour mode is entered through the hue/saturation
                // commands, not through this one.
                if (level <= 0) return;                 // ignore 0
                int k = (int)Math.Max(2200, Math.Min(6500, level));
                Show(k);
                _light.Queue(a => { a.Power = true; a.Temp = k; a.HasRgb = false; });   // clear RGB so the Kelvin applies
            }

            internal void Show(int k)
            {
                // Update calls this with 0 in colour mode, which publishes 0.
                if (Level == k) return;
                Level = k;
                _light.Publish("lightEmulatedColorTemperature:level", new DriverEntityValue((long)k));
            }
        }

        // Hue + saturation sliders for RGB lights.
        // A hue set while saturation is below 5% seeds full saturation, so the hue shows.
        private sealed class ColourPart
        {
            private readonly WizNativeLight _light;
            /// <summary>
            /// These hold the latest hue and saturation from commands or feedback, so setting one
            /// axis combines it with the current value of the other.
            /// </summary>
            private double _hue;   // 0-1
            private double _sat;   // 0-1
            internal ColourPart(WizNativeLight light)
            {
                _light = light;
                HueRange = new DriverEntityValueRelativeRange(0.002785515320334262);
                SaturationRange = new DriverEntityValueRelativeRange(0.01);
            }

            [EntityProperty(Id = "lightColor:hueRange")]
            public DriverEntityValueRelativeRange HueRange { get; private set; }

            [EntityProperty(Id = "lightColor:hue", RelativeRangeProperty = "lightColor:hueRange")]
            public double Hue { get; private set; }

            [EntityProperty(Id = "lightColor:saturationRange")]
            public DriverEntityValueRelativeRange SaturationRange { get; private set; }

            [EntityProperty(Id = "lightColor:saturation", RelativeRangeProperty = "lightColor:saturationRange")]
            public double Saturation { get; private set; }

            [EntityCommand(Id = "lightColor:setHue")]
            public void SetHue([EntityParameter(RangeMinimum = 0.0, RangeMaximum = 1.0, RangeStepSize = 0.0027855)] double level)
            {
                _hue = Math.Max(0, Math.Min(1, level));
                // Example: after white feedback has pinned _sat at 0, setHue 0.33 sends full
                // saturation, which gives (0,255,9) rather than white.
                if (_sat < 0.05) _sat = 1.0;    // jog from White: give the hue a colour to show
                Send();
            }

            [EntityCommand(Id = "lightColor:setSaturation")]
            public void SetSaturation([EntityParameter(RangeMinimum = 0.0, RangeMaximum = 1.0, RangeStepSize = 0.01)] double level)
            {
                _sat = Math.Max(0, Math.Min(1, level));
                Send();
            }

            [EntityCommand(Id = "lightColor:setHsv")]
            public void SetHsv(
                [EntityParameter(RangeMinimum = 0.0, RangeMaximum = 1.0, RangeStepSize = 0.0027855)] double hue,
                [EntityParameter(RangeMinimum = 0.0, RangeMaximum = 1.0, RangeStepSize = 0.01)] double saturation,
                [EntityParameter(RangeMinimum = 0.0, RangeMaximum = 1.0, RangeStepSize = 0.01)] double value)
            {
                double h = Math.Max(0, Math.Min(1, hue)), s = Math.Max(0, Math.Min(1, saturation)), v = Math.Max(0, Math.Min(1, value));
                // Show is called before anything is sent, so the sliders reflect the request at
                // once.
                _hue = h; _sat = s;
                Show(h, s);
                int r, g, b;
                HsToRgb(h, s, out r, out g, out b);
                // A value at or below 0.011 leaves the brightness and power untouched; only the
                // colour is sent.
                if (v > 0.011) _light._dimmer.Show(v);
                _light.Queue(a =>
                {
                    // Clearing Temp drops any Kelvin merged earlier in the window, so only the
                    // colour is sent.
                    a.HasRgb = true; a.R = r; a.G = g; a.B = b; a.Temp = null;   // colour, not CCT
                    // This uses the same 10..100 clamp as SetBrightness.
                    if (v > 0.011) { a.Power = true; a.Dimming = Math.Max(10, Math.Min(100, (int)Math.Round(v * 100))); }
                });
            }

            private void Send()
            {
                double h = _hue, s = _sat;
                Show(h, s);
                int r, g, b;
                HsToRgb(h, s, out r, out g, out b);
                // Changing hue or saturation always powers the light on, but keeps any dimming
                // already pending.
                _light.Queue(a => { a.Power = true; a.HasRgb = true; a.R = r; a.G = g; a.B = b; a.Temp = null; });
            }

            internal void Show(double h, double s)
            {
                _hue = h; _sat = s;
                // The backing fields are always updated, but a property is only republished when
                // it moved by at least 0.0001.
                if (Math.Abs(Hue - h) >= 0.0001) { Hue = h; _light.Publish("lightColor:hue", new DriverEntityValue(h)); }
                if (Math.Abs(Saturation - s) >= 0.0001) { Saturation = s; _light.Publish("lightColor:saturation", new DriverEntityValue(s)); }
            }

            // White: there is no meaningful hue/saturation. Pin sat at 0 rather than
            // showing stale colour from the last HS set. Hue is held.
            internal void ShowWhite()
            {
                // The last hue stays displayed while saturation drops to 0; _sat is reset too, so
                // the next setHue seeds full saturation.
                if (Math.Abs(Saturation) >= 0.0001)
                {
                    Saturation = 0.0; _sat = 0.0;
                    _light.Publish("lightColor:saturation", new DriverEntityValue(0.0));
                }
            }
        }
    }
}

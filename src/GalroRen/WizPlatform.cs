/*
 * Runs a timer-driven loop that finds lights, keeps one Light record per MAC in _lights, polls
 * each for state, and publishes light tiles, optional native light sub-devices, a status tile and
 * the managed device list. ApplyConfigurationItems stores settings under _stateLock and calls
 * Start, which bumps _generation and replaces the timer; each tick runs RefreshCore, which ensures
 * the status tile, runs Discover when due, then polls every known light. A pass captures
 * _generation and stops writing once Start, StopAndClear or Dispose has moved it on. Tile commands
 * go through SendAction, whose queued work holds the light's IoLock so it never overlaps a poll of
 * the same light. OnLicenceChanged pushes the licence state to every tile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.DeviceProperties;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using CyteVo.Licensing;

namespace GalroRen
{
    /// <summary>
    /// Halo WiZ Pro platform driver for Crestron Home.
    ///
    /// Lights are found by broadcast, by a scan of the processor's networks
    /// and configured ranges, and from configured addresses. Each light gets
    /// a driver level tile, and when the "Native light" option is on also a
    /// native light sub-device. A status tile shows the licence state and the
    /// search result.
    /// </summary>
    public class WizPlatform : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// 0 or 1 from the HideTiles setting; it only matters for lights that have a native
        /// sub-device, whose driver tile is then left out of the managed device list.
        /// </summary>
        private int _hideTiles;
        /// <summary>
        /// Incremented by Start, StopAndClear and Dispose; a refresh pass compares its captured
        /// value to this before storing results, so a cancelled pass cannot repopulate state.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Only read or replaced under _stateLock; Start disposes the old timer before making a new
        /// one.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// 1 while a tick is inside RefreshCore; set with Interlocked so a tick arriving during a
        /// long pass returns at once instead of running a second pass alongside it.
        /// </summary>
        private int _refreshing;
        /// <summary>
        /// Kept so each new light tile can be given configuration arguments built from the same
        /// driver resources.
        /// </summary>
        private readonly DataDrivenConfigurationControllerArgs _baseConfigArgs;
        /// <summary>
        /// Passed to the update check, the log and the gate.
        /// </summary>
        private const int ProductCode = 22;

        private const string DriverName = "HaloWizPro";

        // Note shown on every control surface while no licence is held.
        private const string LockedNote = "Trial ended: licence needed (driver-licensing.example)";

        /// <summary>
        /// When null, Allowed reports true.
        /// </summary>
        private FfGate _gate;
        /// <summary>
        /// Volatile so timer and pool threads see the flag set by Dispose without taking
        /// _stateLock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Created once, by EnsureStatusTile or ApplyDiscovery, and cleared only by StopAndClear.
        /// </summary>
        private WizStatusTile _status;
        private const string StatusId = "wiz_licence";

        /// <summary>
        /// Per-light record. Key never changes once set, while Ip is overwritten whenever discovery
        /// reports the light at another address.
        /// </summary>
        private sealed class Light
        {
            public string Key;      // module MAC, the stable identity
            public string Ip;
            /// <summary>
            /// Null until the first successful read; it is the basis for toggles and brightness
            /// steps, and a failure while it is null marks the tile offline at once.
            /// </summary>
            public WizState Last;
            public WizLightTile Tile;
            public WizNativeLight Native;
            public DataDrivenConfigurationController Config;
            /// <summary>
            /// Consecutive failed polls. Any successful read resets it to 0; at 2 or more the tile
            /// shows offline and the light no longer counts as polling.
            /// </summary>
            public int Fails;
            public string Module = "";            // model name from the module
            /// <summary>
            /// Serialises network calls and writes to Last and Fails between PollLight and
            /// SendAction's queued work for this light; it is separate from _stateLock so slow
            /// network calls do not hold up the rest of the platform.
            /// </summary>
            public readonly object IoLock = new object();
        }

        /// <summary>
        /// Guards _lights, the settings fields, _timer, _generation, _status and the sub-controller
        /// updates.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Keyed by the light's MAC as discovery reports it.
        /// </summary>
        private readonly Dictionary<string, Light> _lights = new Dictionary<string, Light>();

        private string _addresses = "";
        /// <summary>
        /// Kept within 3..120 by ApplyConfigurationItems.
        /// </summary>
        private int _pollSeconds = 10;
        private string _scanRanges = "";
        /// <summary>
        /// On by default, so native sub-devices are made unless the setting turns them off.
        /// </summary>
        private int _nativeLights = 1;
        /// <summary>
        /// MinValue makes the first pass discover; afterwards Discover pushes it 300 s ahead when
        /// lights are known and 20 s ahead when none are, and a failed search sets it 20 s ahead.
        /// </summary>
        private DateTime _nextDiscovery = DateTime.MinValue;

        public WizPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            _baseConfigArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);

            // Every configuration change arrives through ApplyConfigurationItems; there is no
            // transport.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                _baseConfigArgs,
                ApplyConfigurationItems,
                setTransportImplementation: null);

            // Update notice plus usage log, before the licence gate.
            try { FfUpdate.Check(ProductCode, DriverName, typeof(WizPlatform).Assembly.GetName().Version.ToString()); } catch { }
            FfLog.Write(ProductCode, DriverName, "Started, version " + typeof(WizPlatform).Assembly.GetName().Version);

            // Licence gate.
            _gate = new FfGate(ProductCode, OnLicenceChanged, DriverName);
            // Started last, once the configuration controller and the update and log calls are
            // done.
            _gate.Start();
        }

        /// <summary>
        /// _gate is copied to a local so the null check and the read use the same object.
        /// </summary>
        private bool Allowed() { var g = _gate; return g == null || g.Allowed; }

        // Locks or unlocks every tile as the licence state changes.
        private void OnLicenceChanged()
        {
            // An empty note clears the locked message from a tile.
            var note = Allowed() ? "" : LockedNote;
            List<Light> lights;
            WizStatusTile status;
            // The lights and status are copied under the lock and updated outside it, so tile
            // calls do not run while _stateLock is held.
            lock (_stateLock) { lights = new List<Light>(_lights.Values); status = _status; }
            foreach (var l in lights)
            {
                // A tile that throws is skipped so the rest still get the note.
                try { l.Tile.SetNote(note); } catch { }
            }
            PushLicence(status);
        }

        // Shows the licence state on the status tile.
        private void PushLicence(WizStatusTile status)
        {
            if (status == null) return;
            var g = _gate;
            var lines = g == null ? null : g.Lines;
            // A missing or short Lines array gives empty strings; for example a one-element array
            // yields l1 from it and l2 as "".
            var l1 = lines != null && lines.Length > 0 ? lines[0] ?? "" : "";
            var l2 = lines != null && lines.Length > 1 ? lines[1] ?? "" : "";
            // The third argument is whether a licence is held, the fourth whether commands are
            // currently blocked.
            try { status.SetLicence(l1, l2, g != null && g.Licensed, !Allowed()); } catch { }
        }

        // Creates and attaches the status tile once.
        private void EnsureStatusTile()
        {
            lock (_stateLock)
            {
                if (_disposed || _status != null) return;
                var status = new WizStatusTile(StatusId);
                _status = status;
                // The tile is handed to the base class before MarkAttached and before any content
                // is pushed into it.
                UpdateSubControllers(new List<ConfigurableDriverEntity>
                {
                    new ConfigurableDriverEntity(StatusId, status, null),
                }, null);
                status.MarkAttached();
                PushLicence(status);
                // LastSearch stays empty until a discovery pass has finished, so a placeholder
                // shows meanwhile.
                status.SetSearch(WizProtocol.LastSearch.Length > 0 ? WizProtocol.LastSearch : "Searching for lights...");
                // Publishes the managed device list even before any light exists, so the status
                // tile appears on its own.
                RebuildManagedLocked();
            }
        }

        // Caller holds _stateLock. Updates the lights found/polling summary.
        private void PushLightCountLocked()
        {
            if (_status == null) return;
            var polling = 0;
            foreach (var l in _lights.Values)
            {
                // A light counts as polling when it has answered at least once and has fewer than
                // two consecutive failures; one missed poll still counts.
                if (l.Last != null && l.Fails < 2) polling++;
            }
            try { _status.SetLights(_lights.Count, polling); } catch { }
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Replaced as a whole by RebuildManagedLocked and StopAndClear, each followed by a
        /// property change notice; null until the first rebuild.
        /// </summary>
        [EntityProperty(
            Id = "platform:managedDevices",
            Type = DriverEntityValueType.Dictionary,
            ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, Definitions.PlatformManagedDevice> ManagedDevices { get; private set; }

        // --- configuration ---------------------------------------------------

        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            switch (action)
            {
            case DataDrivenConfigurationController.ApplyConfigurationAction.Apply:
            // Both actions apply settings the same way.
            case DataDrivenConfigurationController.ApplyConfigurationAction.ConnectDeviceInStep:
            {
                // An address, range or poll interval change restarts the timer; HideTiles only
                // republishes the device list; NativeLights also adds or removes sub-devices.
                var restart = false;
                var republishTiles = false;
                var republishNative = false;
                lock (_stateLock)
                {
                    DriverEntityValue? v;

                    // Only keys present with a value are read, so a partial update leaves the
                    // other settings as they were.
                    if (values.TryGetValue("LightAddresses", out v) && v.HasValue)
                    {
                        var s = (v.Value.GetValue<string>() ?? "").Trim();
                        if (s != _addresses) { _addresses = s; restart = true; }
                    }
                    if (values.TryGetValue("ScanRanges", out v) && v.HasValue)
                    {
                        var s = (v.Value.GetValue<string>() ?? "").Trim();
                        if (s != _scanRanges) { _scanRanges = s; restart = true; }
                    }
                    if (values.TryGetValue("HideTiles", out v) && v.HasValue)
                    {
                        var h = v.Value.GetValue<bool>() ? 1 : 0;
                        if (h != _hideTiles) { _hideTiles = h; republishTiles = true; }
                    }
                    if (values.TryGetValue("NativeLights", out v) && v.HasValue)
                    {
                        // Any positive value turns native lights on; zero or negative turns them
                        // off.
                        var n = (int)v.Value.GetValue<long>() > 0 ? 1 : 0;
                        if (n != _nativeLights) { _nativeLights = n; republishNative = true; }
                    }
                    if (values.TryGetValue("PollSeconds", out v) && v.HasValue)
                    {
                        var p = (int)v.Value.GetValue<long>();
                        // Out-of-range intervals are pulled in, for example 1 becomes 3 and 600
                        // becomes 120.
                        if (p < 3) p = 3;
                        if (p > 120) p = 120;
                        if (p != _pollSeconds) { _pollSeconds = p; restart = true; }
                    }
                }

                // The native branch rebuilds the list too, so a HideTiles change made in the same
                // call is still published.
                if (republishNative)
                {
                    lock (_stateLock)
                    {
                        SyncNativeLocked();
                        RebuildManagedLocked();
                    }
                }
                else if (republishTiles)
                {
                    lock (_stateLock) { RebuildManagedLocked(); }
                }

                bool running;
                // Polling also starts on the first apply when nothing changed, because no timer
                // exists yet.
                lock (_stateLock) { running = _timer != null; }
                if (restart || !running) Start();
                return null;
            }
            case DataDrivenConfigurationController.ApplyConfigurationAction.DisconnectDeviceInStep:
                // Stops polling and removes every light and the status tile.
                StopAndClear();
                return null;
            default:
                return null;
            }
        }

        // --- discovery and polling --------------------------------------------

        private void Start()
        {
            lock (_stateLock)
            {
                // Bumped first so a pass already running drops its results.
                _generation++;
                if (_timer != null) { _timer.Dispose(); _timer = null; }
                _nextDiscovery = DateTime.MinValue; // discover on the next pass
                // First tick after 500 ms, then one every _pollSeconds; for example 10 gives a
                // 10000 ms period.
                _timer = new Timer(OnTimer, null, 500, _pollSeconds * 1000);
            }
        }

        private void StopAndClear()
        {
            lock (_stateLock)
            {
                _generation++;
                if (_timer != null) { _timer.Dispose(); _timer = null; }
                // Nothing has been published yet, so there is nothing to remove.
                if (_lights.Count == 0 && _status == null) return;

                var removed = new List<string>();
                foreach (var l in _lights.Values)
                {
                    removed.Add(l.Tile.ControllerId);
                    if (l.Native != null) removed.Add(l.Native.ControllerId);
                }
                if (_status != null) { removed.Add(StatusId); _status = null; }
                _lights.Clear();
                // An empty managed device list is published before the sub-controllers are
                // removed.
                ManagedDevices = new Dictionary<string, Definitions.PlatformManagedDevice>();
                NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
                UpdateSubControllers(null, removed);
            }
        }

        private void OnTimer(object state)
        {
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            try
            {
                RefreshCore();
            }
            catch
            {
                // Not fatal. The next pass retries.
            }
            finally
            {
                Interlocked.Exchange(ref _refreshing, 0);
            }
        }

        private List<string> ConfiguredAddresses()
        {
            var addrs = new List<string>();
            string raw;
            lock (_stateLock) { raw = _addresses; }
            foreach (var a in raw.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!addrs.Contains(a)) addrs.Add(a);
            }
            return addrs;
        }

        private void RefreshCore()
        {
            if (_disposed) return;

            // The status tile is created first so it shows even while the
            // search below is running.
            EnsureStatusTile();

            int gen;
            // Captured once; Discover and the poll loop both check it against the current value.
            lock (_stateLock) gen = _generation;

            if (DateTime.UtcNow >= _nextDiscovery)
            {
                try
                {
                    Discover(gen);
                }
                catch (Exception ex)
                {
                    // A failed search is retried after 20 s rather than the usual interval.
                    _nextDiscovery = DateTime.UtcNow.AddSeconds(20);
                    WizStatusTile status;
                    lock (_stateLock) status = _status;
                    if (status != null) { try { status.SetSearch("Search failed: " + ex.Message); } catch { } }
                }
            }

            List<Light> lights;
            // A snapshot, so each poll runs without _stateLock held.
            lock (_stateLock) lights = new List<Light>(_lights.Values);

            foreach (var l in lights)
            {
                // Stops mid-loop when Start or StopAndClear ran during this pass.
                lock (_stateLock) { if (_generation != gen) return; }
                PollLight(l);
            }

            // Refreshes the found and polling counts after every pass.
            lock (_stateLock) { PushLightCountLocked(); }
        }

        // The full scan. Broadcast first, then a unicast scan of the processor's
        // networks and the configured ranges, then a direct query of any
        // configured address still unfound.
        private void Discover(int generation)
        {
            // Read once so all three stages use the same address list.
            var cfg = ConfiguredAddresses();

            // 1. Broadcast.
            var found = WizProtocol.Discover(cfg, 3500);

            // 2. Unicast scan of the processor's own networks plus any
            //    configured range. It runs even when the broadcast found
            //    something, to catch lights it misses.
            var hosts = WizProtocol.OwnNetworkHosts(1024);
            string ranges;
            lock (_stateLock) { ranges = _scanRanges; }
            // Hosts from configured ranges are added only when not already in the list.
            foreach (var r in WizProtocol.ExpandRanges(ranges, 2048))
            {
                if (!hosts.Contains(r)) hosts.Add(r);
            }
            foreach (var f in WizProtocol.ScanHosts(hosts, 5000))
            {
                bool dup = false;
                // Duplicates are matched by MAC, so for a light found both ways the broadcast
                // entry and its address are kept.
                foreach (var x in found) if (x.Mac == f.Mac) { dup = true; break; }
                if (!dup) found.Add(f);
            }

            // 3. Catch-up for configured addresses neither pass found.
            var typed = 0;
            foreach (var ip in cfg)
            {
                bool got = false;
                // Matched by address, so a configured address is queried directly only when no
                // earlier stage reported that exact address.
                foreach (var f in found) if (f.Ip == ip) got = true;
                if (got) continue;
                try
                {
                    // An empty normalised MAC adds nothing, and a query that throws is ignored so
                    // one unreachable address does not stop the rest.
                    var mac = WizProtocol.NormalizeMac(WizProtocol.GetPilot(ip).Mac);
                    if (mac.Length > 0) { found.Add(new WizFound { Ip = ip, Mac = mac }); typed++; }
                }
                catch { }
            }

            // Stored in a static field, which EnsureStatusTile and ApplyDiscovery also read for
            // tiles made later.
            WizProtocol.LastSearch = "Found " + found.Count +
                ": broadcast " + WizProtocol.LastBroadcastFound +
                ", scan " + WizProtocol.LastScanFound + " of " + WizProtocol.LastScanned + " addresses, typed " +
                typed + " of " + cfg.Count + ". Processor networks: " + WizProtocol.DescribeNetworks();

            WizStatusTile status;
            lock (_stateLock) status = _status;
            if (status != null) { try { status.SetSearch(WizProtocol.LastSearch); } catch { } }

            // Only fetch a module name for a light not known yet.
            var names = new Dictionary<string, string>();
            // Module names are fetched outside the lock because each one is a network call.
            foreach (var f in found)
            {
                bool known;
                lock (_stateLock) known = _lights.ContainsKey(f.Mac);
                if (known) continue;
                names[f.Mac] = WizProtocol.GetModuleName(f.Ip);
            }

            lock (_stateLock)
            {
                // The network stages above ran without the lock, so results are dropped if a
                // restart or disposal happened meanwhile.
                if (_generation != generation || _disposed) return;
                ApplyDiscovery(found, names);
                _nextDiscovery = DateTime.UtcNow.AddSeconds(_lights.Count > 0 ? 300 : 20);
            }
        }

        // A controller id for a light: "wiz_" plus its key in lower case, with
        // anything but letters and digits as '_'.
        private static string ControllerIdFor(string key)
        {
            // For example "A1:B2:C3:D4:E5:F6" becomes "wiz_a1_b2_c3_d4_e5_f6".
            var sb = new System.Text.StringBuilder("wiz_");
            foreach (var ch in key)
            {
                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_');
            }
            return sb.ToString();
        }

        private void PollLight(Light l)
        {
            lock (l.IoLock)
            {
                try
                {
                    var st = WizProtocol.GetPilot(l.Ip);
                    l.Last = st;
                    l.Fails = 0;
                    // The tile and the native light both receive the new state.
                    l.Tile.Apply(st, true, null);
                    if (l.Native != null) l.Native.Update(st);
                }
                catch (Exception ex)
                {
                    // The counter climbs on each failure until a successful read resets it.
                    l.Fails++;
                    // A single missed poll is tolerated. Only mark offline
                    // after repeated failures or when nothing is known yet.
                    if (l.Fails >= 2 || l.Last == null)
                        l.Tile.Apply(null, false, "Offline: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the light by MAC key and runs the command on a pool thread; report, when given,
        /// receives "ok", "failed: " plus the error, "light not found" or the locked note.
        /// </summary>
        private void SendAction(string key, WizAction action, Action<string> report)
        {
            Light l;
            lock (_stateLock) { _lights.TryGetValue(key, out l); }
            if (l == null) { if (report != null) report("light not found"); return; }

            // The licence is checked before any work is queued, and the tile is given the locked
            // note again.
            if (!Allowed())
            {
                try { l.Tile.SetNote(LockedNote); } catch { }
                if (report != null) report(LockedNote);
                return;
            }

            // The caller returns at once; report is called from the pool thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string result;
                lock (l.IoLock)
                {
                    try
                    {
                        // The last known state is the basis for a brightness
                        // step or a toggle; read it when none is cached yet.
                        var basis = l.Last ?? WizProtocol.GetPilot(l.Ip);
                        // BuildParams reads the basis for toggles and brightness steps.
                        var p = BuildParams(action, basis);
                        WizProtocol.SetPilot(l.Ip, p);

                        // Read back immediately so the tile reflects the light
                        // itself rather than the request just sent.
                        Thread.Sleep(350);
                        var st = WizProtocol.GetPilot(l.Ip);
                        l.Last = st;
                        l.Fails = 0;
                        l.Tile.Apply(st, true, null);
                        if (l.Native != null) l.Native.Update(st);
                        result = "ok";
                    }
                    catch (Exception ex)
                    {
                        result = "failed: " + ex.Message;
                    }
                }
                // Called after IoLock is released, so a slow report does not block polls of this
                // light.
                if (report != null) report(result);
            });
        }

        // Translate a UI action into a setPilot dictionary. Only the channels
        // the action names are sent, and only one colour mode is named per
        // command.
        internal static Dictionary<string, object> BuildParams(WizAction a, WizState basis)
        {
            var p = new Dictionary<string, object>();

            // Power first. Nothing else is sent when the light is being
            // turned off.
            bool on;
            // Toggle takes precedence over Power; with neither, the command turns the light on.
            // For example a toggle of a light that is on returns only state false.
            if (a.Toggle) on = !basis.On;
            else if (a.Power.HasValue) on = a.Power.Value;
            else on = true;
            p["state"] = on;
            if (!on)
            {
                return p;
            }

            // An absolute level wins over a step. For example a basis of 95 with DimDelta 10 gives
            // 105, clamped to 100; a step of -100 from 50 gives 10.
            if (a.Dimming.HasValue)
                p["dimming"] = Clamp(a.Dimming.Value, 10, 100);
            else if (a.DimDelta != 0)
                p["dimming"] = Clamp(basis.Dimming + a.DimDelta, 10, 100);

            // Temperature takes precedence over RGB, and RGB over a scene, so a command names at
            // most one colour mode.
            if (a.Temp.HasValue)
                p["temp"] = Clamp(a.Temp.Value, 2200, 6500);
            else if (a.HasRgb)
            {
                p["r"] = Clamp(a.R, 0, 255);
                p["g"] = Clamp(a.G, 0, 255);
                p["b"] = Clamp(a.B, 0, 255);
            }
            else if (a.Scene.HasValue)
                p["sceneId"] = a.Scene.Value;

            return p;
        }

        /// <summary>
        /// Assumes lo is not above hi.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private void ApplyDiscovery(List<WizFound> found, Dictionary<string, string> modules)
        {
            var added = new List<ConfigurableDriverEntity>();
            var lights = new List<Light>();
            WizStatusTile newStatus = null; // added separately, must be marked attached
            // Starts true when the list has never been published, so the first discovery always
            // publishes it.
            bool changed = ManagedDevices == null;

            // The status tile is made here too when this pass creates it before EnsureStatusTile
            // has run.
            if (_status == null)
            {
                _status = new WizStatusTile(StatusId);
                added.Add(new ConfigurableDriverEntity(StatusId, _status, null));
                changed = true;
                newStatus = _status;
            }

            foreach (var f in found)
            {
                Light l;
                // For a known light only the address is refreshed; its tile and module name stay
                // as they were.
                if (_lights.TryGetValue(f.Mac, out l))
                {
                    // Known light. Just refresh where it answers from.
                    if (l.Ip != f.Ip) { l.Ip = f.Ip; changed = true; }
                    continue;
                }

                l = new Light();
                l.Key = f.Mac;
                l.Ip = f.Ip;
                string nm;
                l.Module = modules.TryGetValue(f.Mac, out nm) ? nm : "";

                var id = ControllerIdFor(f.Mac);
                // Last four MAC digits, shown next to each control so it is
                // obvious which physical light a tile belongs to.
                var id4 = f.Mac.Length >= 4 ? f.Mac.Substring(f.Mac.Length - 4).ToUpperInvariant() : f.Mac.ToUpperInvariant();

                // The tile sends its commands through SendAction with this MAC as the key.
                l.Tile = new WizLightTile(id, f.Mac, "Halo WiZ Pro " + id4, l.Module, SendAction, _baseConfigArgs);
                // OnLicenceChanged reaches only the tiles that exist, so a tile found later starts
                // with the locked note.
                if (!Allowed()) l.Tile.SetNote(LockedNote);
                l.Config = l.Tile.ConfigurationController;
                _lights[f.Mac] = l;

                added.Add(new ConfigurableDriverEntity(id, l.Tile, l.Config));

                lights.Add(l);
                changed = true;
            }

            if (added.Count > 0)
            {
                // All new tiles and the status tile are added in one call, then each is marked
                // attached.
                UpdateSubControllers(added, null);
                foreach (var l in lights) l.Tile.MarkAttached();
                if (newStatus != null)
                {
                    newStatus.MarkAttached();
                    PushLicence(newStatus);
                    newStatus.SetSearch(WizProtocol.LastSearch);
                }
            }

            PushLightCountLocked();

            // Native "Light" sub-devices, when that option is on, so a newly
            // discovered light picks one up.
            var nativeChanged = SyncNativeLocked();
            // The list is republished only when a light, an address or a native sub-device
            // changed.
            if (changed || nativeChanged) RebuildManagedLocked();
        }

        // Creates or removes the processor native light for each tile to
        // match the NativeLights setting. Caller holds _stateLock. Returns
        // true when it added or removed something.
        private bool SyncNativeLocked()
        {
            var changed = false;
            var added = new List<ConfigurableDriverEntity>();
            var fresh = new List<WizNativeLight>();
            var removed = new List<string>();

            foreach (var l in _lights.Values)
            {
                if (_nativeLights > 0 && l.Native == null)
                {
                    // The native id is the tile's controller id plus "_light".
                    var nativeId = ControllerIdFor(l.Key) + "_light";
                    l.Native = new WizNativeLight(nativeId, l.Key, l.Module, SendAction);
                    // A new native light is seeded with the last known state so it does not start
                    // blank.
                    if (l.Last != null) l.Native.Update(l.Last);
                    added.Add(new ConfigurableDriverEntity(nativeId, l.Native, null));
                    fresh.Add(l.Native);
                    changed = true;
                }
                else if (_nativeLights <= 0 && l.Native != null)
                {
                    removed.Add(l.Native.ControllerId);
                    l.Native = null;
                    changed = true;
                }
            }

            // Removals are sent before additions.
            if (removed.Count > 0) UpdateSubControllers(null, removed);
            if (added.Count > 0)
            {
                UpdateSubControllers(added, null);
                foreach (var n in fresh) n.MarkAttached();
            }
            return changed;
        }

        // Caller holds _stateLock. Publishes the managed device list.
        private void RebuildManagedLocked()
        {
            if (_lights.Count == 0 && _status == null) return;

            var d = new Dictionary<string, Definitions.PlatformManagedDevice>();
            if (_status != null)
            {
                // Licence and status tile.
                d[StatusId] = new Definitions.PlatformManagedDevice(
                    Definitions.DeviceUxCategory.Other,
                    "Halo WiZ Pro Licence", "Cooper Lighting", "Halo WiZ Pro", "Licence and status");
            }
            foreach (var l in _lights.Values)
            {
                // With a native light the tile is titled with " Controls" and classed as Other, so
                // only the native sub-device is listed under the plain title as a light.
                var name = l.Native != null ? l.Tile.MainTitle + " Controls" : l.Tile.MainTitle;
                // With native lights on, HideTiles drops the driver level tile.
                if (!(_hideTiles > 0 && l.Native != null))
                {
                    d[l.Tile.ControllerId] = new Definitions.PlatformManagedDevice(
                        l.Native != null ? Definitions.DeviceUxCategory.Other : Definitions.DeviceUxCategory.Light,
                        name, "Cooper Lighting", "Halo WiZ Pro", "Light at " + l.Ip);
                }
                if (l.Native != null)
                {
                    d[l.Native.ControllerId] = new Definitions.PlatformManagedDevice(
                        Definitions.DeviceUxCategory.Light,
                        l.Tile.MainTitle, "Cooper Lighting", "Halo WiZ Pro", "Light at " + l.Ip);
                }
            }
            ManagedDevices = d;
            NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
        }

        public override void Dispose()
        {
            // The gate is disposed first, and _disposed is set before the lock so a running pass
            // sees it and stops.
            try { if (_gate != null) _gate.Dispose(); } catch { }
            _disposed = true;
            lock (_stateLock)
            {
                // Bumped so a pass still in Discover drops its results.
                _generation++;
                if (_timer != null) { _timer.Dispose(); _timer = null; }
            }
            base.Dispose();
        }
    }
}

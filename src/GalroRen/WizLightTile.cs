/*
 * Presents one light as a driver entity whose controls are parameterless commands. Each command
 * builds a WizAction and hands it, with this tile's key, to the WizSink delegate, whose outcome
 * callback feeds SetNote. Bulb reports arrive through Apply, which updates online and bulb state
 * under the lock, recomputes the icon, status, last result and UI XML in RefreshLocked, and raises
 * on/off and online/offline events only after releasing the lock. Property-change notifications
 * are sent only after MarkAttached. Five configuration items (room and home visibility, tap
 * behaviour, icon, label) are applied through a data-driven controller and also trigger a refresh.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace GalroRen
{
    // One light, exposed as a single entity whose controls live here as commands.
    public sealed class WizLightTile : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// A named colour preset; Id becomes part of the command id "col_&lt;Id&gt;" and the button
        /// id "btnC&lt;Id&gt;".
        /// </summary>
        private struct Preset
        {
            public string Id, Name; public int R, G, B;
            public Preset(string id, string name, int r, int g, int b) { Id = id; Name = name; R = r; G = g; B = b; }
        }

        /// <summary>
        /// Colour presets, offered only when the module allows colour.
        /// </summary>
        private static readonly Preset[] Colours = new[]
        {
            new Preset("red", "Red", 255, 0, 0), new Preset("orange", "Orange", 255, 90, 0),
            new Preset("yellow", "Yellow", 255, 200, 0), new Preset("green", "Green", 0, 255, 0),
            new Preset("cyan", "Cyan", 0, 255, 255), new Preset("blue", "Blue", 0, 0, 255),
            new Preset("purple", "Purple", 140, 0, 255), new Preset("pink", "Pink", 255, 60, 160),
        };

        /// <summary>
        /// WhiteKelvin and WhiteNames are parallel arrays, so an entry added to one needs a
        /// matching entry at the same index in the other.
        /// </summary>
        private static readonly int[] WhiteKelvin = { 2700, 3000, 4000, 5000, 6500 };
        private static readonly string[] WhiteNames = { "Warm White", "Soft White", "Neutral White", "Cool White", "Daylight" };
        /// <summary>
        /// Fixed brightness levels, used both for the "level&lt;n&gt;" commands and for the buttons
        /// that mark the current level.
        /// </summary>
        private static readonly int[] Levels = { 10, 25, 50, 75, 100 };

        // Built-in WiZ scenes and their ids.
        private static readonly int[] SceneIds = { 6, 9, 10, 11, 12, 13, 14, 15, 16, 18, 29, 30 };
        /// <summary>
        /// Parallel to SceneIds, so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] SceneNames = { "Cozy", "Wake Up", "Bedtime", "Warm White", "Daylight", "Cool White",
            "Night Light", "Focus", "Relax", "TV Time", "Candlelight", "Golden White" };

        /// <summary>
        /// Guards all mutable state below, together with _ui and the reported entity properties.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _key;
        /// <summary>
        /// Called as (key, action, outcome callback); the outcome string "ok" means success.
        /// </summary>
        private readonly WizSink _send;
        private readonly WizEventSet _ev;
        private readonly bool _hasColour;
        private readonly bool _hasWhite;
        /// <summary>
        /// Cached UI XML, compared with each rebuild so a notification goes out only when it
        /// changes.
        /// </summary>
        private string _ui;
        /// <summary>
        /// Stays false until MarkAttached; before that, changes are stored but not notified.
        /// </summary>
        private bool _attached;

        // Per-device config
        private bool _showHome;
        /// <summary>
        /// Defaults match the configuration item defaults in BuildConfiguration.
        /// </summary>
        private bool _showRoom = true;
        private bool _clickable = true;
        private string _customIcon = "";
        private string _label = "";

        // Bulb state.
        private bool _online;
        private WizState _s;        // last reported state
        private string _note = "";  // lastResult
        private bool? _prevOn;      // for transition triggers
        /// <summary>
        /// Stops an "online" event from firing for the very first connection.
        /// </summary>
        private bool _everOnline;

        internal WizLightTile(string controllerId, string key, string title, string module, WizSink send,
            DataDrivenConfigurationControllerArgs baseArgs)
            : base(controllerId)
        {
            _key = key;
            _send = send;

            // An empty module enables colour and white; a module containing "RGB" enables both;
            // one containing only "TW" enables white only; any other module enables neither,
            // leaving power, brightness and scenes.
            string m = (module ?? "").ToUpperInvariant();
            bool simple = m.Length == 0;
            _hasColour = simple || m.Contains("RGB");
            _hasWhite = simple || _hasColour || m.Contains("TW");

            // Events and test commands are registered on this entity through its own AddEvent and
            // AddCommand.
            _ev = new WizEventSet(
                (id, e) => AddEvent(this, id, e),
                (id, cmd) => AddCommand(this, id, cmd));
            // Event and test command ids carry "evt:" and "test:" prefixes, so they do not clash
            // with the UI command ids "on" and "off" registered below.
            _ev.Ensure("on", "Turned On");
            _ev.Ensure("off", "Turned Off");
            _ev.Ensure("offline", "Went Offline");
            _ev.Ensure("online", "Came Online");

            // Initial state before any Apply: offline, "Connecting", and the off icon unless a
            // custom icon is set.
            MainTitle = title;
            MainIcon = IconFor(false);
            MainStatus = "Connecting";
            LastResult = "";
            Online = false;
            Ready = true;
            _ui = BuildUi();

            // ---- Controls (commands) ----
            AddUiCommand("toggle", "Toggle Power", () => Act(new WizAction { Toggle = true }));
            AddUiCommand("on", "Turn On", () => Act(new WizAction { Power = true }));
            AddUiCommand("off", "Turn Off", () => Act(new WizAction { Power = false }));
            // Relative steps of ten; the sink receives only the delta.
            AddUiCommand("dim_up", "Brighter", () => Act(new WizAction { DimDelta = 10 }));
            AddUiCommand("dim_dn", "Dimmer", () => Act(new WizAction { DimDelta = -10 }));

            // A foreach variable is fresh for each pass, so each closure keeps its own level.
            foreach (int l in Levels)
            {
                AddUiCommand("level" + l, "Brightness " + l + "%", () => Act(new WizAction { Dimming = l }));
            }
            if (_hasWhite)
            {
                // The value is copied into k because a for-loop variable is shared across passes;
                // without the copy every closure would see the final index.
                for (int i = 0; i < WhiteKelvin.Length; i++)
                {
                    int k = WhiteKelvin[i];
                    AddUiCommand("white" + k, WhiteNames[i] + " (" + k + "K)", () => Act(new WizAction { Temp = k }));
                }
            }
            if (_hasColour)
            {
                foreach (Preset c in Colours)
                {
                    AddUiCommand("col_" + c.Id, "Colour: " + c.Name,
                        () => Act(new WizAction { HasRgb = true, R = c.R, G = c.G, B = c.B }));
                }
            }
            for (int i = 0; i < SceneIds.Length; i++)
            {
                // Copied for the same reason as k above.
                int sid = SceneIds[i];
                AddUiCommand("scene" + sid, "Scene: " + SceneNames[i], () => Act(new WizAction { Scene = sid }));
            }

            // ---- doCommand(commandId, values) ----
            try { AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, baseArgs.Logger)); } catch (Exception) { }

            // Built last, from the same base arguments, with ApplyConfiguration as its apply
            // callback.
            ConfigurationController = BuildConfiguration(baseArgs, controllerId);
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }
        [EntityProperty(Id = "onlineIndicator:isOnline")] public bool Online { get; private set; }
        [EntityProperty(Id = "readyIndicator:isReady")] public bool Ready { get; private set; }

        /// <summary>
        /// Read under the lock because RefreshLocked replaces _ui from other threads.
        /// </summary>
        [EntityProperty(Id = "extension:uiDefinition")]
        public string UiDefinition { get { lock (_lock) return _ui; } }

        [EntityProperty(Id = "mainIcon")] public string MainIcon { get; private set; }
        [EntityProperty(Id = "mainStatus")] public string MainStatus { get; private set; }
        [EntityProperty(Id = "mainTitle")] public string MainTitle { get; private set; }
        [EntityProperty(Id = "lastResult")] public string LastResult { get; private set; }

        /// <summary>
        /// After this call, refreshes start sending property-change notifications.
        /// </summary>
        internal void MarkAttached() { lock (_lock) _attached = true; }

        // ------------------------------------------------------------------------
        // Configuration (ShowInRoom / ShowInHome / TileClickable / TileIcon / TileLabel)
        // ------------------------------------------------------------------------

        private static ConfigurationItemDefinition Item(string id, string title, string description, string valueType, string def)
        {
            // Each item is optional and persistent, and its current value starts out equal to its
            // default.
            return new ConfigurationItemDefinition
            {
                Id = id, Title = title, Description = description,
                Required = false, Persistent = true,
                DefaultValue = def, CurrentValue = def, UsageContext = "Generic.Prompt", ValueType = valueType
            };
        }

        /// <summary>
        /// One step, "Options", lists all five items and has no next step.
        /// </summary>
        private DataDrivenConfigurationController BuildConfiguration(DataDrivenConfigurationControllerArgs baseArgs, string controllerId)
        {
            var items = new List<ConfigurationItemDefinition>
            {
                Item("ShowInRoom", "Show on Room Page", "Show this light tile on its room page.", "Boolean", "true"),
                Item("ShowInHome", "Show on Home Page", "Also show this light tile on the Home page.", "Boolean", "false"),
                Item("TileClickable", "Tapping the Tile Switches the Light",
                    "On: tapping the tile turns the light on or off. Off: tapping only opens the tile page.",
                    "Boolean", "true"),
                Item("TileIcon", "Tile Icon (optional)", "Crestron icon name for the tile. Leave empty for the default icons.", "String", ""),
                Item("TileLabel", "Tile Page Label (optional)", "Text shown at the top of the tile page.", "String", ""),
            };
            var step = new ConfigurationStepDefinition
            {
                StepId = "Options",
                Items = new List<string> { "ShowInRoom", "ShowInHome", "TileClickable", "TileIcon", "TileLabel" },
                NextStep = null
            };
            var definition = new ConfigurationStepsDefinition { Items = items, Steps = new List<ConfigurationStepDefinition> { step }, FirstStep = "Options" };

            return new DelegateDataDrivenConfigurationController(
                new DataDrivenConfigurationControllerArgs(baseArgs.DeviceModel, controllerId, definition, null, null, null, baseArgs.Logger),
                ApplyConfiguration, null, null);
        }

        /// <summary>
        /// Only Assign and Set actions are handled; any other action returns null without touching
        /// state.
        /// </summary>
        private ConfigurationItemErrors ApplyConfiguration(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Assign &&
                action != DataDrivenConfigurationController.ApplyConfigurationAction.Set)
                return null;

            lock (_lock)
            {
                DriverEntityValue? v;
                bool changed = false;
                // Each key takes effect only if it is present and has a value, and it counts as a
                // change only when it differs from the current field.
                if (values.TryGetValue("ShowInRoom", out v) && v.HasValue) { bool b = v.Value.GetValue<bool>(); if (b != _showRoom) { _showRoom = b; changed = true; } }
                if (values.TryGetValue("ShowInHome", out v) && v.HasValue) { bool b = v.Value.GetValue<bool>(); if (b != _showHome) { _showHome = b; changed = true; } }
                if (values.TryGetValue("TileClickable", out v) && v.HasValue) { bool b = v.Value.GetValue<bool>(); if (b != _clickable) { _clickable = b; changed = true; } }
                // Text values are trimmed and null becomes empty, so an empty icon falls back to
                // the default power icons.
                if (values.TryGetValue("TileIcon", out v) && v.HasValue) { string s = (v.Value.GetValue<string>() ?? "").Trim(); if (s != _customIcon) { _customIcon = s; changed = true; } }
                if (values.TryGetValue("TileLabel", out v) && v.HasValue) { string s = (v.Value.GetValue<string>() ?? "").Trim(); if (s != _label) { _label = s; changed = true; } }
                // A refresh runs only on a real change, rebuilding the tile flags, label and icon.
                if (changed) RefreshLocked();
            }
            // Null means no per-item errors.
            return null;
        }

        /// <summary>
        /// Wraps an action as a parameterless command. Completion is reported even when run throws;
        /// the real send outcome reaches LastResult through the sink callback instead.
        /// </summary>
        private void AddUiCommand(string id, string title, Action run)
        {
            var def = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(title, null));
            AddCommand(this, id, new DelegateCommandInstance(id, def,
                new DriverEntityCommandMetadata(true, false),
                delegate(string cid, object inst, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> cb)
                {
                    try { run(); } catch (Exception) { }
                    if (cb != null) cb(DriverEntityCommandResult.Completed);
                },
                new string[0]));
        }

        // ------------------------------------------------------------------------
        // Runtime
        // ------------------------------------------------------------------------

        private void Act(WizAction action)
        {
            // "sending" shows in the status until the sink reports back; "ok" clears the note, and
            // any other outcome string is shown as is.
            SetNote("sending");
            try { _send(_key, action, delegate(string outcome) { SetNote(outcome == "ok" ? "" : outcome); }); }
            catch (Exception e) { SetNote("send err " + e.Message); }
        }

        /// <summary>
        /// Takes a state report. With online and a state, the state is stored; offline keeps the
        /// last state, so the status reads "Offline" rather than "Connecting". Online with a null
        /// state changes only the online flags.
        /// </summary>
        internal void Apply(WizState s, bool online, string note)
        {
            string raisePower = null;  // "on"/"off" trigger to fire
            string raiseLink = null;   // "offline"/"online" trigger to fire
            lock (_lock)
            {
                bool wasOnline = _online;
                _online = online;
                if (online && s != null)
                {
                    _s = s;
                    // The first report only sets _prevOn; later reports raise "on" or "off" only
                    // when the power value flips.
                    if (_prevOn.HasValue && _prevOn.Value != s.On) raisePower = s.On ? "on" : "off";
                    _prevOn = s.On;
                    // A null note keeps the current note but clears an "Offline" note left over
                    // from a disconnect.
                    if (note != null) _note = note;
                    else if (_note.StartsWith("Offline", StringComparison.Ordinal)) _note = "";
                }
                else if (!online)
                {
                    _note = note ?? "Offline";
                }

                // Compared with the property before it is overwritten, so the indicators are
                // notified only on a real change.
                bool onlineChanged = (Online != online);
                Online = online;
                Ready = online;
                if (_attached && onlineChanged)
                {
                    try
                    {
                        NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
                        NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(online));
                    }
                    catch (Exception) { }
                }

                // Runs before the events are chosen, so the status already reflects the new state
                // when handlers fire.
                RefreshLocked();

                // Trace: the first online report has wasOnline false and _everOnline false, so
                // nothing fires; a later drop fires "offline", and the next online report fires
                // "online".
                if (wasOnline && !online) raiseLink = "offline";
                else if (!wasOnline && online && _everOnline) raiseLink = "online";
                if (online) _everOnline = true;
            }
            // Raised outside the lock so event handlers cannot block or re-enter tile state.
            if (raisePower != null) _ev.Raise(raisePower);
            if (raiseLink != null) _ev.Raise(raiseLink);
        }

        internal void SetNote(string text)
        {
            // A null text is stored as empty, which drops the " | note" suffix from the status.
            lock (_lock) { _note = text ?? ""; RefreshLocked(); }
        }

        /// <summary>
        /// Ids not in the table fall back to a generic name, e.g. 7 gives "Scene 7".
        /// </summary>
        private static string SceneName(int id)
        {
            for (int i = 0; i < SceneIds.Length; i++) if (SceneIds[i] == id) return SceneNames[i];
            return "Scene " + id;
        }

        /// <summary>
        /// A scene wins over temperature, and "Colour" appears only when the temperature is 0; e.g.
        /// on, 60%, 2700K, scene 0 gives "On · 60% · 2700K".
        /// </summary>
        private string Describe(WizState s)
        {
            if (!s.On) return "Off";
            string what;
            if (s.SceneId > 0) what = SceneName(s.SceneId);
            else if (s.HasRgb && s.Temp == 0) what = "Colour";
            else if (s.Temp > 0) what = s.Temp + "K";
            else what = "";
            return "On · " + s.Dimming + "%" + (what.Length > 0 ? " · " + what : "");
        }

        // Recompute everything that depends on state. Caller holds _lock.
        private void RefreshLocked()
        {
            // The icon counts as on only when online, with a stored state, and powered on.
            bool live = _online && _s != null && _s.On;
            string icon = IconFor(live);
            bool iconChanged = (MainIcon != icon);
            MainIcon = icon;

            string main;
            // Offline with no state ever received still reads "Connecting".
            if (!_online) main = (_s == null) ? "Connecting" : "Offline";
            else if (_s == null) main = "Connecting";
            else main = Describe(_s);

            // The UI is rebuilt on every refresh because it shows the live state, the config flags
            // and the "(current)" marks.
            string newUi = BuildUi();
            bool uiChanged = (newUi != _ui);
            _ui = newUi;

            if (LastResult != _note)
            {
                LastResult = _note;
                if (_attached) Notify("lastResult", _note);
            }
            if (_attached)
            {
                if (uiChanged) Notify("extension:uiDefinition", _ui);
                if (iconChanged) Notify("mainIcon", icon);
            }
            // A non-empty note is appended to the status, e.g. "On · 60% | sending".
            string status = string.IsNullOrEmpty(_note) ? main : main + " | " + _note;
            if (MainStatus != status)
            {
                MainStatus = status;
                if (_attached) Notify("mainStatus", status);
            }
        }

        /// <summary>
        /// Notification failures are swallowed so a refresh can finish under the lock.
        /// </summary>
        private void Notify(string id, string value)
        {
            try { NotifyPropertyChanged(id, new DriverEntityValue(value)); }
            catch (Exception) { }
        }

        private string IconFor(bool on)
        {
            // A custom icon replaces both the on and off icons.
            if (!string.IsNullOrEmpty(_customIcon)) return _customIcon;
            return on ? "icPowerOn" : "icPowerOff";
        }

        // ---- UI ----
        private static string XmlEscape(string t) { return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

        /// <summary>
        /// The title and value are XML-escaped; the id comes from fixed strings in BuildUi.
        /// </summary>
        private static string Text(string id, string title, string value)
        {
            return "<textdisplay id=\"" + id + "\" title=\"" + XmlEscape(title) + "\" line1label=\"" + XmlEscape(value) + "\"/>";
        }
        /// <summary>
        /// Only the label is escaped; the id, command and icon come from fixed strings and numbers
        /// in BuildUi.
        /// </summary>
        private static string Btn(string id, string label, string command, string icon)
        {
            return "<button id=\"" + id + "\" label=\"" + XmlEscape(label) + "\" action=\"command:" + command + "\" icon=\"" + icon + "\"/>";
        }

        /// <summary>
        /// Runs without taking the lock itself; its callers are the constructor and RefreshLocked,
        /// which holds the lock. Here "live" does not require the light to be on, unlike in
        /// RefreshLocked.
        /// </summary>
        private string BuildUi()
        {
            // Local copy of the state, so the whole build reads a single state object.
            WizState s = _s;
            bool live = _online && s != null;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(_label))
                sb.Append("<subheader id=\"hdrLabel\" label=\"" + XmlEscape(_label) + "\"/>");

            sb.Append("<subheader id=\"sStatusHdr\" label=\"Status\"/><controlgroup>");
            // Online with no state yet shows "--".
            sb.Append(Text("cPower", "Light", !_online ? "Offline" : (live ? (s.On ? "On" : "Off") : "--")));
            if (live && s.On)
            {
                sb.Append(Text("cDim", "Brightness", s.Dimming + "%"));
                // Only one mode line is shown, in the order scene, then white temperature, then
                // colour.
                if (s.SceneId > 0) sb.Append(Text("cMode", "Scene", SceneName(s.SceneId)));
                else if (s.Temp > 0) sb.Append(Text("cMode", "White", s.Temp + "K"));
                else if (s.HasRgb) sb.Append(Text("cMode", "Colour", "R" + s.R + " G" + s.G + " B" + s.B));
            }
            // An RSSI of 0 is treated as not reported and hides the signal line.
            if (live && s.Rssi != 0) sb.Append(Text("cRssi", "Wi-Fi Signal", s.Rssi + " dBm"));
            sb.Append("</controlgroup>");

            sb.Append("<subheader id=\"sPowHdr\" label=\"Power\"/><controlgroup>");
            sb.Append(Btn("btnOn", "Turn On", "on", "icPowerOn"));
            sb.Append(Btn("btnOff", "Turn Off", "off", "icPowerOff"));
            sb.Append("</controlgroup>");

            sb.Append("<subheader id=\"sDimHdr\" label=\"Brightness\"/><controlgroup>");
            sb.Append(Btn("btnUp", "Brighter", "dim_up", "icGenericDevice"));
            sb.Append(Btn("btnDn", "Dimmer", "dim_dn", "icGenericDevice"));
            // "(current)" marks a level only on an exact match, so 50 marks "50%" while 60 marks
            // nothing.
            for (int i = 0; i < Levels.Length; i++)
                sb.Append(Btn("btnLv" + Levels[i], Levels[i] + "%" + ((live && s.On && s.Dimming == Levels[i]) ? " (current)" : ""),
                    "level" + Levels[i], "icGenericDevice"));
            sb.Append("</controlgroup>");

            // These sections mirror the commands registered in the constructor, so the capability
            // flags keep buttons and commands in step.
            if (_hasWhite)
            {
                sb.Append("<subheader id=\"sWhiteHdr\" label=\"White\"/><controlgroup>");
                for (int i = 0; i < WhiteKelvin.Length; i++)
                    sb.Append(Btn("btnW" + WhiteKelvin[i], WhiteNames[i] + " (" + WhiteKelvin[i] + "K)" +
                        ((live && s.On && s.Temp == WhiteKelvin[i]) ? " (current)" : ""), "white" + WhiteKelvin[i], "icGenericDevice"));
                sb.Append("</controlgroup>");
            }

            if (_hasColour)
            {
                sb.Append("<subheader id=\"sColHdr\" label=\"Colour\"/><controlgroup>");
                foreach (Preset c in Colours)
                    sb.Append(Btn("btnC" + c.Id, c.Name, "col_" + c.Id, "icGenericDevice"));
                sb.Append("</controlgroup>");
            }

            sb.Append("<subheader id=\"sSceneHdr\" label=\"Scenes\"/><controlgroup>");
            for (int i = 0; i < SceneIds.Length; i++)
                sb.Append(Btn("btnS" + SceneIds[i], SceneNames[i] + ((live && s.On && s.SceneId == SceneIds[i]) ? " (current)" : ""),
                    "scene" + SceneIds[i], "icGenericDevice"));
            sb.Append("</controlgroup>");

            // Tile attributes hold the {mainIcon}, {mainStatus} and {mainTitle} placeholders,
            // named like the property ids above, instead of the values themselves; the tap action
            // appears only when _clickable is set, and the visibility flags come from
            // configuration.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>"
                 + "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\">"
                 + "<version ver=\"3.0\"/>"
                 + "<tile icon=\"{mainIcon}\" status=\"{mainStatus}\" " + (_clickable ? "action=\"command:toggle\" " : "") + "navigation=\"show:MainPage\""
                 + " showinhomepage=\"#" + (_showHome ? "true" : "false") + "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/>"
                 + "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\"><controls>"
                 + sb
                 + "</controls></layout></layouts></uidefinition>";
        }
    }
}

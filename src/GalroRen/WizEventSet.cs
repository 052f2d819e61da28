/*
 * Keeps a per-key registry of manually raised entity events, and pairs each one with a
 * parameterless command that fires the same event by hand. Ensure registers both objects through
 * the two callbacks given at construction, and Raise later finds the event by key and fires it. A
 * single lock guards the dictionary, and Raise lets go of that lock before firing.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace GalroRen
{
    internal sealed class WizEventSet
    {
        /// <summary>
        /// Callback that registers an event with the owning entity; it is called once per new key.
        /// </summary>
        private readonly Action<string, ManuallyRaisedEventInstance> _addEvent;
        /// <summary>
        /// Callback that registers the matching test command with the owning entity.
        /// </summary>
        private readonly Action<string, CommandInstance> _addCommand;
        private readonly object _lock = new object();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events =
            new Dictionary<string, ManuallyRaisedEventInstance>();

        internal WizEventSet(Action<string, ManuallyRaisedEventInstance> addEvent, Action<string, CommandInstance> addCommand)
        {
            _addEvent = addEvent;
            _addCommand = addCommand;
        }

        /// <summary>
        /// Lower-cases letters and digits and turns every other character into an underscore, so
        /// "Went Offline" becomes "went_offline"; null gives an empty string.
        /// </summary>
        internal static string Sanitize(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s ?? "") sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            return sb.ToString();
        }

        // Registers an entity event plus a matching "Test ..." command that raises it.
        internal bool Ensure(string key, string name)
        {
            lock (_lock)
            {
                // A key that is already present registers nothing again and returns false; the
                // dictionary holds the key as given, before sanitizing.
                if (_events.ContainsKey(key)) return false;

                string eventId = "evt:" + Sanitize(key);
                var eventDef = new DriverEntityEventDefinition(
                    new Dictionary<string, DriverEntityPropertyDefinition>(),
                    new DriverEntityLocalizedString(name, null));
                var ev = new ManuallyRaisedEventInstance(eventId, eventDef,
                    new DriverEntityEventMetadata(true, new List<string>()));
                // The event is registered with the entity before it is stored, so Raise can only
                // find events that the entity already holds.
                _addEvent(eventId, ev);
                _events[key] = ev;

                string commandId = "test:" + Sanitize(key);
                var cmdDef = new DriverEntityCommandDefinition(
                    new Dictionary<string, DriverEntityParameterDefinition>(),
                    null, null, new DriverEntityLocalizedString("Test - " + name, null));
                // The command's closure captures the unsanitized key, so running it goes through
                // Raise and the same dictionary lookup.
                _addCommand(commandId, new WizTestEventCommand(commandId, cmdDef,
                    new DriverEntityCommandMetadata(true, false),
                    () => Raise(key)));
                return true;
            }
        }

        internal void Raise(string key)
        {
            ManuallyRaisedEventInstance ev;
            // The lookup happens under the lock, but firing happens after it is released, so
            // handlers never run while the lock is held; an unknown key does nothing.
            lock (_lock) { if (!_events.TryGetValue(key, out ev)) return; }
            // Any exception from raising the event is swallowed, so callers such as
            // WizLightTile.Apply continue.
            try { ev.RaiseEvent(null); } catch (Exception) { }
        }
    }
}

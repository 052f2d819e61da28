// Stands in for the Crestron Home drivers SDK: the entity base class, commands and events. Its
// public members marked "host side" are what the processor itself does with an entity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class EntityTypeLookup { }

    public abstract class CommandInstance
    {
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata) { }

        public abstract void Execute(IDictionary<string, DriverEntityValue> values, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback);
    }

    public delegate void DriverEntityCommandHandler(string commandId, object instance, IDictionary<string, DriverEntityValue> values,
        EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback);

    public class DelegateCommandInstance : CommandInstance
    {
        private readonly string _id;
        private readonly DriverEntityCommandHandler _handler;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
            DriverEntityCommandHandler handler, string[] parameterIds)
            : base(id, definition, metadata)
        {
            _id = id;
            _handler = handler;
        }

        public override void Execute(IDictionary<string, DriverEntityValue> values, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback)
        {
            _handler(_id, this, values, lookup, callback);
        }
    }

    // doCommand(commandId, values): runs another command of the same entity by its id, with the
    // other values.
    public class ExtensionDoCommandExecutor : CommandInstance
    {
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly Action<string> _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, Action<string> logger)
            : base("extension:doCommand", null, null)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(IDictionary<string, DriverEntityValue> values, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback)
        {
            DriverEntityValue id;
            string commandId = values.TryGetValue("commandId", out id) ? id.GetValue<string>() : null;
            CommandInstance command = commandId == null ? null : _getCommand(commandId);
            if (command == null)
            {
                if (_logger != null) _logger("doCommand: no command " + commandId);
                callback(DriverEntityCommandResult.Failed("no command " + commandId));
                return;
            }
            var rest = new Dictionary<string, DriverEntityValue>(values);
            rest.Remove("commandId");
            command.Execute(rest, lookup, callback);
        }
    }

    public class ManuallyRaisedEventInstance
    {
        // Set by AddEvent: tells the entity's host.
        internal Action Raised;

        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata) { }

        /// <summary>
        /// In this stub the values passed to RaiseEvent are dropped and the host hears only the
        /// event id, unlike the SDK, where raising an event delivers its values with it.
        /// </summary>
        public void RaiseEvent(IDictionary<string, DriverEntityValue> values)
        {
            Action raised = Raised;
            if (raised != null) raised();
        }
    }

    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<object> _sources = new List<object>();
        private readonly Dictionary<string, CommandInstance> _commands = new Dictionary<string, CommandInstance>();
        private readonly Dictionary<string, ConfigurableDriverEntity> _subControllers = new Dictionary<string, ConfigurableDriverEntity>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            _sources.Add(this);
        }

        public string ControllerId { get; private set; }

        // Host side: told of property changes, raised events, definition changes and sub-controllers.
        public event Action<string, DriverEntityValue> PropertyChanged;
        public event Action<string> EventRaised;
        public event Action DefinitionChanged;
        public event Action<IList<ConfigurableDriverEntity>, IList<string>> SubControllersChanged;

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(id, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            var handler = DefinitionChanged;
            if (handler != null) handler();
        }

        // The object's [EntityProperty] members and [EntityCommand] methods become this entity's.
        protected void RegisterObjectWithAttributes(object source)
        {
            lock (_lock) _sources.Add(source);
        }

        /// <summary>
        /// This stub adds the event to no list the host can read and only wires RaiseEvent to the
        /// EventRaised handler, unlike the SDK, where AddEvent makes the event part of the entity.
        /// </summary>
        protected void AddEvent(ReflectedAttributeDriverEntity entity, string id, ManuallyRaisedEventInstance ev)
        {
            ev.Raised = () =>
            {
                var handler = entity.EventRaised;
                if (handler != null) handler(id);
            };
        }

        protected void AddCommand(ReflectedAttributeDriverEntity entity, string id, CommandInstance command)
        {
            lock (entity._lock) entity._commands[id] = command;
        }

        protected CommandInstance GetCommand(string id)
        {
            CommandInstance command;
            lock (_lock) _commands.TryGetValue(id, out command);
            return command;
        }

        protected void UpdateSubControllers(IList<ConfigurableDriverEntity> added, IList<string> removedIds)
        {
            added = added ?? new List<ConfigurableDriverEntity>();
            removedIds = removedIds ?? new List<string>();
            lock (_lock)
            {
                foreach (var a in added) _subControllers[a.Id] = a;
                foreach (var r in removedIds) _subControllers.Remove(r);
            }
            var handler = SubControllersChanged;
            if (handler != null) handler(added, removedIds);
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            var d = new Dictionary<string, DriverEntityValue>();
            foreach (var e in entries) d[e.Key] = ValueOf(e.Value);
            return new DriverEntityValue(d);
        }

        // An object becomes the dictionary of its [EntityProperty] members.
        private static DriverEntityValue ValueOf(object o)
        {
            if (o == null || o is string) return new DriverEntityValue((string)o);
            if (o is bool) return new DriverEntityValue((bool)o);
            if (o is double) return new DriverEntityValue((double)o);
            if (o is Enum || o is int || o is long) return new DriverEntityValue(Convert.ToInt64(o, CultureInfo.InvariantCulture));
            var d = new Dictionary<string, DriverEntityValue>();
            foreach (var p in o.GetType().GetProperties())
            {
                var a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null) d[a.Id ?? p.Name] = ValueOf(p.GetValue(o));
            }
            return new DriverEntityValue(d);
        }

        public virtual void Dispose() { }

        // Host side: the sub-controllers now attached, by id.
        public IDictionary<string, ConfigurableDriverEntity> SubControllers
        {
            get { lock (_lock) return new Dictionary<string, ConfigurableDriverEntity>(_subControllers); }
        }

        // Host side: reads a property by its id, from this entity or an object registered with it.
        public object GetProperty(string id)
        {
            foreach (var source in Sources())
            {
                foreach (var p in source.GetType().GetProperties())
                {
                    var a = p.GetCustomAttribute<EntityPropertyAttribute>();
                    if (a != null && (a.Id ?? p.Name) == id) return p.GetValue(source);
                }
            }
            throw new KeyNotFoundException("no property " + id);
        }

        // Host side: runs a command by its id with named values, converted to each parameter's type.
        public DriverEntityCommandResult RunCommand(string id, IDictionary<string, string> values)
        {
            var command = GetCommand(id);
            if (command != null)
            {
                var converted = new Dictionary<string, DriverEntityValue>();
                foreach (var v in values) converted[v.Key] = new DriverEntityValue(v.Value);
                DriverEntityCommandResult result = null;
                command.Execute(converted, null, r => result = r);
                return result;
            }
            foreach (var source in Sources())
            {
                foreach (var m in source.GetType().GetMethods())
                {
                    var a = m.GetCustomAttribute<EntityCommandAttribute>();
                    if (a == null || a.Id != id) continue;
                    var ps = m.GetParameters();
                    var args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        string text;
                        if (!values.TryGetValue(ps[i].Name, out text)) throw new ArgumentException("missing value " + ps[i].Name);
                        args[i] = Convert.ChangeType(text, ps[i].ParameterType, CultureInfo.InvariantCulture);
                    }
                    m.Invoke(source, args);
                    return DriverEntityCommandResult.Completed;
                }
            }
            throw new KeyNotFoundException("no command " + id);
        }

        private List<object> Sources()
        {
            lock (_lock) return new List<object>(_sources);
        }
    }
}

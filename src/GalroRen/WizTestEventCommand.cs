/*
 * Wraps a raise action as a command: executing it calls that action and then reports completion.
 * The values and lookup are ignored, and a null callback is allowed.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace GalroRen
{
    // The "Test - ..." command beside each trigger: raises it by hand.
    internal sealed class WizTestEventCommand : CommandInstance
    {
        private readonly Action _raise;

        internal WizTestEventCommand(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, Action raise)
            : base(id, definition, metadata)
        {
            _raise = raise;
        }

        public override void Execute(IDictionary<string, DriverEntityValue> values, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback)
        {
            _raise();
            // Completion is reported only after the raise returns, so anything the raise does
            // synchronously happens first.
            if (callback != null) callback(DriverEntityCommandResult.Completed);
        }
    }
}

/*
 * Declares the operations for one gateway. Process takes the current time from the caller, and the
 * object is disposable.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }
        bool NeedsUpdate { get; }
        string GatewayName { get; }
        void ForceReconnect();
        void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
        void Process(Time currentTime);
    }
}

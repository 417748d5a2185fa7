using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Contains the methods to send contracts to the UI
    /// These methods generally return void since we don't need anything back from the UI.
    /// </summary>
    public class EmpowerContractSender
    {
        private readonly JsonRpc _jsonRpc;

        public EmpowerContractSender(JsonRpc jsonRpc) => _jsonRpc = jsonRpc;

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        /// <summary>
        /// Send the current configuration to the UI
        /// </summary>
        /// <param name="storedSettingsContract">Configuration contract to send</param>
        public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
        {
            SendContract("storedSettings", storedSettingsContract);
        }

        public void SendWeblink(WeblinkContract weblinkContract)
        {
            SendContract("webLink", weblinkContract);
        }

        public void SendSamlLink(WeblinkContract weblinkContract)
        {
            SendContract("samlLink", weblinkContract);
        }

        /// <summary>
        /// Every contract goes out as a JSON-RPC notification, so the UI sends no response and none
        /// is awaited.
        /// </summary>
        private void SendContract(string method, object contract)
        {
            try
            {
                // The token source is disposed as soon as this method returns, which can be before
                // the timeout would have fired.
                using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
                // The task is not awaited, so the caller never waits for the UI, and failures of
                // the send itself are not caught here; the catch only covers exceptions thrown
                // synchronously.
                _jsonRpc.NotifyWithParameterObjectAsync(method, contract)
                    .WithCancellation(tokenSource.Token);
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                Log.Error($"Sending empower contract failed: {e.Message}");
            }
        }
    }
}

using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System.Threading.Tasks;
using Shared.Communication;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Contains the live application instance for the Empower communication with the UI.
	/// The client uses a JSON-RPC v2 API.
	/// </summary>
	public class EmpowerLiveApp : IDisposable
	{
		private readonly JsonRpc _jsonRpc;
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;
		private object JsonRpcService { get; }
		public event System.Action? OnDisconnect;

		public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb = false)
		{
			// A fresh id per link is shared by the incoming service and the outgoing logic so both
			// refer to the same client instance.
			var currentClientInstanceId = Guid.NewGuid();
			_incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);

			JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, currentClientInstanceId);
			var empowerClientStream = communication.AsStream("EmpowerRpc");

			// Messages are newline-delimited JSON read from and written to the same stream.
			var customMessageHandler = new NewLineDelimitedMessageHandlerWrapper(empowerClientStream, empowerClientStream,
				new SystemTextJsonFormatter());
			_jsonRpc = new NoStackTraceJsonRpc(customMessageHandler, JsonRpcService)
			{
				ExceptionOptions = ExceptionSettings.UntrustedData,
				TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
			};

			_jsonRpc.Disconnected += JsonRpcOnDisconnected;

			var contractSender = new EmpowerContractSender(_jsonRpc);
			_outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, contractSender,
				currentClientInstanceId);
		}

		private void JsonRpcOnDisconnected(object? sender, JsonRpcDisconnectedEventArgs args)
		{
			// Stream errors and local disposal are the normal ways the UI goes away, so only other
			// reasons are logged as warnings.
			if (args != null && args.Reason != DisconnectedReason.StreamError &&
			    args.Reason != DisconnectedReason.LocallyDisposed)
				Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");

			// Raised for every reason, including local disposal, so the handler also sees its own
			// teardown.
			OnDisconnect?.Invoke();
		}

		/// <summary>
		/// Starts the JSON-RPC listening. This should only be called once the object is completely initialized
		/// (e.x. Empowerclient is ready to handle incoming queries)
		/// </summary>
		public void Start()
		{
			// Incoming requests can reach the service from this point on, so everything it uses
			// must already be built.
			_jsonRpc.StartListening();
		}

		/// <summary>
		/// Ping connected UI with a generic request
		/// </summary>
		public async Task<bool> PingAsync(int timeoutMilliseconds)
		{
			try
			{
				using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
				// A notification gets no reply, so true means the message was written within the
				// timeout, not that the UI answered.
				await _jsonRpc.NotifyWithParameterObjectAsync("ping", new { })
					.WithCancellation(tokenSource.Token);

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Dispose()
		{
			// Contract logic is disposed before the JSON-RPC link, while the link still exists.
			_incomingContractLogic.Dispose();
			_outgoingContractLogic.Dispose();
			_jsonRpc.Dispose();
		}
	}

	/// <summary>
	/// StreamJsonRpc by default sends a stack trace with error objects, which is a security concern.
	/// </summary>
	public class NoStackTraceJsonRpc : JsonRpc
	{
		public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler,target)
		{
		}

		protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
		{
			JsonRpcError.ErrorDetail basicDetails = base.CreateErrorDetails(request, exception);
			// Data carries the exception details, including the stack trace, so clearing it keeps
			// them off the wire.
			basicDetails.Data = null; // set the stack info to null
			return basicDetails;
		}
	}
}

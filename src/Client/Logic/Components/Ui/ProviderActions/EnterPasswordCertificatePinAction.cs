using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class EnterPasswordCertificatePinAction: UserAction {
        public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties,
            Func<string, SignedData> createSignedDataFunction, string? groupId) : base(id, message, null, groupId) {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        /// <summary>
        /// Properties related to remedy that can fix this unmet claim
        /// </summary>
        public RemedyProperties RemedyProperties { get; }
        
        /// <summary>
        /// lazy executed collective signing request
        /// </summary>
        public Func<string, SignedData> CreateSignedDataFunction { get; }
        
        /// <summary>
        /// The pin received from the Ui
        /// </summary>
        public string? Pin { get; set; }
        public override string Type => "enterPasswordCertificatePin";
    }
}

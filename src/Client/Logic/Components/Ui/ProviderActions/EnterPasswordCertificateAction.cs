using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class EnterPasswordCertificateAction: UserAction {
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties,
            Func<SignedData> createSignedDataFunction, string? groupId) : base(id, message, null, groupId) {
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
        public Func<SignedData> CreateSignedDataFunction { get; }
        /// <summary>
        /// This type string is what the UI uses to tell the action kinds apart.
        /// </summary>
        public override string Type => "enterPasswordCertificate";
    }
}

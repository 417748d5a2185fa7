using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class EnterPasswordCredentialsAction: UserAction {
        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string? groupId)
            : base(id, message, null, groupId) {
            RemedyProperties = remedyProperties;
        }

        /// <summary>
        /// Properties related to remedy that can fix this unmet claim
        /// </summary>
        public RemedyProperties RemedyProperties { get; }
        
        /// <summary>
        /// Last recived Password from the UI
        /// </summary>
        public string? Password { get; set; }
        
        /// <summary>
        /// This output tells only whether a password was entered, never the password itself.
        /// </summary>
        public override string ToString() {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {Password != null}";
        }
        public override string Type => "enterPasswordCredentials";
    }
}

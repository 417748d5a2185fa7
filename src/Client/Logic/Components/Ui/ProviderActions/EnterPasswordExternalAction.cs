using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordExternalAction: UserAction {
        public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string? name,
            string? groupId) : base(id, message, null, groupId) {
            RemedyProperties = remedyProperties;
            Name = name;
        }

        /// <summary>
        /// Properties related to remedy that can fix this unmet claim
        /// </summary>
        public RemedyProperties RemedyProperties { get; }

        /// <summary>
        /// The username of the certificate - this is used in the reporting to the UI
        /// </summary>
        public string? Name { get; }
        
        /// <summary>
        /// This type string is what the UI uses to tell the action kinds apart.
        /// </summary>
        public override string Type => "enterPasswordExternal";
    }
}

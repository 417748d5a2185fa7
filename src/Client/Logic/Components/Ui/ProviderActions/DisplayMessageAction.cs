namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    /// <summary>
    /// Displays a general message that is not fixed like <see cref="MessageOfTheDayAction"/>
    /// </summary>
    public class DisplayMessageAction : UserAction {
        /// <summary>
        /// Constructor for display message
        /// </summary>
        /// <param name="id">The id of the action</param>
        /// <param name="message">The message to display</param>
        /// <param name="groupId">The id of the remedy group the this action belongs to</param>
        public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId) {
        }

        /// <summary>
        /// Only the message is shown here; the id and group are left out.
        /// </summary>
        public override string ToString() {
            return $"Message: {Message}";
        }

        public override string Type => "displayMessage";
    }
}

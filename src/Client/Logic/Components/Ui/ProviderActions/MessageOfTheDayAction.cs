/*
 * Holds a message for display with the collective it belongs to, as a user action whose id is
 * fixed.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class MessageOfTheDayAction : UserAction {
        public readonly string Collective;
        /// <summary>
        /// Every instance gets this id, since the constructor passes no other.
        /// </summary>
        private const string FixedId = "message-of-the-day";
        public MessageOfTheDayAction(string collective, string message) : base(FixedId, message) => Collective = collective;
        public override string ToString() {
            return $"Message: {Message}";
        }
        public override string Type => "messageOfTheDay";
    }
}

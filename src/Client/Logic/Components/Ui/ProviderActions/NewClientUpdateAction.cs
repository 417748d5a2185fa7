namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class NewClientUpdateAction : UserAction {
        /// <summary>
        /// The fixed id makes every update notice the same action.
        /// </summary>
        private const string FixedId = "new-client-update";

        public string? UpdateLink { get; set; }

        /// <summary>
        /// This boolean defines if the update is in process and downloading 
        /// </summary>
        public bool IsDownloading { get; set; } = false;
        public bool IsInformed { get; set; } = false;
        public bool IsUpgradableGnomeSoftware { get; set; }
        public override string Type => "clientNewUpdate";
        public NewClientUpdateAction() : base(FixedId) {
        }
    }
}

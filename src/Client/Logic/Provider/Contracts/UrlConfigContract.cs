namespace Shared.Client.Logic.Provider.Contracts
{
    /// <summary>
    /// Settings carried by a profile link besides the controller URL.
    /// </summary>
    public class UrlConfigContract
    {
        public string? CaFingerprint { get; set; }

        public string? NextCaFingerprint { get; set; }

        public string? IdentityProviderName { get; set; }

        public string? ProfileName { get; set; }

        /// <summary>
        /// SPA mode for the collective's sites; null when the link enables none.
        /// </summary>
        public string? Spa { get; set; }
    }
}

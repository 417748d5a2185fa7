using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Represents a login action with external login provider, saml / OIDC
    /// </summary>
    public class ExternalLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
        /// <summary>
        /// This can be used to show a new name on the login page
        /// </summary>
        public string? Username { get; set; }
        public string? Provider { get; set; }
        
        /// <summary>
        /// Login with an entirely different user this triggers a log out on session collection
        /// </summary>
        public bool SwitchUser { get; set; }

        /// <summary>
        /// This is the live app guid used by headless browser to make the login process
        /// This is needed for several contexts to be able to login multiple URLs in the same browser tab.
        /// </summary>
        public Guid? LiveAppInstance { get; set; }
    }
}

using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    /// <summary>
    /// Represents a login action with certificate or smart token -->ErCa,PhCa
    /// </summary>
    public class CertificateLoginAction : AuthenticationLoginAction {
        /// <summary>
        /// Certificates that can be used in this situation
        /// </summary>
        public List<SecureCertificate>? Certificates { get; set; }
        
        /// <summary>
        /// The certificate chosen - this should never be null if <see cref="Certificates"/> is not empty
        /// </summary>
        public SecureCertificate? SelectedCertificate { get; set; }
        
        /// <summary>
        /// Should we use pin caching?
        /// </summary>
        public bool UsePinCaching { get; set; } = false;

        /// <summary>
        /// The pin reference with a secure string
        /// </summary>
        public SecureString? Pin { get; set; }
        
        /// <summary>
        /// This value is used to tell the UI we want to show a pin
        /// </summary>
        public bool ShowPinUi { get; set; } = false;
        
        /// <summary>
        /// This is set when the user cancel the PIN, it will clear the pin value and set back to false
        /// </summary>
        public bool CancelPinUi { get; set; } = false;
        
        //In case the collective is changed then this will trigger a ui change as there will be no pin caching available for this certificate
        public bool CleanPin { get; set; } = false;

        /// <summary>
        /// This one is set if the user forces a refresh in the UI, this ensures that the UI will change to Login State but a Logout will be sent to the session
        /// </summary>
        public bool Refresh { get; set; } = false;

        /// <summary>
        /// The selection becomes null if no certificate matches the thumbprint. Any change in
        /// selection, including to null, sets CleanPin so the old cached PIN is not reused.
        /// </summary>
        public void SetCertificateThumbprint(string certificateThumbprint) {
            string? oldCertificateId = SelectedCertificate?.Id;
            
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
            
            if (oldCertificateId != SelectedCertificate?.Id) {
                CleanPin = true;
            }
        }
    
        /// <summary>
        /// The PIN reference is dropped here but the secure string itself is not disposed.
        /// </summary>
        public void SetCancelPin() {
            Pin = null;
            CancelPinUi = true;
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager) {
            Submit();
        }
    }
}

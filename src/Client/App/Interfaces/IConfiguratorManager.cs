/*
 * Declares configuration operations for reading, storing and removing a controller URL,
 * credentials and authentication certificates.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface IConfiguratorManager
    {
        void ReloadConfiguration();

        Uri? ControllerUrl { get; set; }

        string? PreferredAuthenticationCertificateName { get; set; }

        /// <summary>
        /// This property has only a setter, and its default body is empty, so implementers that
        /// don't override it ignore the value.
        /// </summary>
        bool UseLocalComputerCertificateStore { set { } }

        void RemoveControllerUrl();

        void RemoveProfilesControlledByAdminCollectives();

        void RemoveCredentials();

        void RemoveCaCert(string? hostname);

        void RemoveAuthenticationCertificateName();

        void StoreCredentials(Credentials credentials);

        string? StoreAuthenticationCert(string? authenticationCertificatePath, string? authenticationCertificatePassword);

        Credentials GetCredentials();

        SecureCertificate? GetAuthenticationCert();

        /// <summary>
        /// By default this returns an empty list, so implementers need not provide local computer
        /// certificates.
        /// </summary>
        List<SecureCertificate> GetLocalComputerCertificates() => [];
    }
}

/*
 * Exposes the UI-facing commands of the live app as public methods and turns each call into work
 * for the shared EmpowerIncomingContractLogic. Most methods copy their arguments into a contract
 * object, wrap it in a matching contract-logic class, and return whatever ContractResponse
 * produces as a plain object. A few lifecycle and settings calls skip that path and go straight to
 * the handler or to the StatusProvider inherited from the handshake base class. The isWeb flag is
 * set once in the constructor and is only read by the NotAllowedOnWeb guard, which throws an RPC
 * error on web for the methods that call it.
 */
using System;
using System.Text.Json.Serialization;
using Shared.Client.App.Authentication.SsoAuthentication.Saml;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// Shared handler that every contract-based method hands its contract logic to; it also serves
    /// the lifecycle calls logout, suspend, resume and quit.
    /// </summary>
    readonly EmpowerIncomingContractLogic incomingContractLogic;
    /// <summary>
    /// Fixed at construction and read only by NotAllowedOnWeb; when true, every method that calls
    /// the guard fails before building a contract.
    /// </summary>
    readonly bool isWeb;
    /// <summary>
    /// Copied into each LoginSamlContract built by loginSaml and switchUserExternal, so SAML logins
    /// carry the instance this service was created for.
    /// </summary>
    readonly Guid liveAppInstance;

    /// <summary>
    /// The status provider goes to the base class and is read back through its StatusProvider
    /// member; the other three arguments are stored unchanged.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider)
    {
        this.incomingContractLogic = incomingContractLogic;
        this.isWeb = isWeb;
        this.liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// With no arguments, this asks for auto login and passes a null settings blob; both values are
    /// wrapped in ReadyParams for StatusProvider.Ready.
    /// </summary>
    public void ready(bool autoLogin = true, string storedSettingsBlob = null)
    {
        // Ready runs before the error cleanup below, so the status provider is readied before any
        // login-error contract is processed.
        StatusProvider.Ready(new ReadyParams() { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

        // Remove any possible sticky login errors on start.
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
        {
            // This branch checks AppSettings.ClientType, not the isWeb field given to the
            // constructor. The result of ContractResponse is discarded because ready returns void.
            incomingContractLogic.ContractResponse<RespondGenericContract>(
                new RemoveLoginErrorContractLogic(new RespondGenericContract())
            );
        }
    }

    /// <summary>
    /// Not gated on web; the profile string goes into the contract as given, including null or
    /// empty values.
    /// </summary>
    public object setProfile(string profile)
    {
        Shared.Debug.Log.Debug($"setProfile to '{profile}'");
        return incomingContractLogic.ContractResponse<SetProfileContract>(
            new SetProfileContractLogic(new SetProfileContract()
            {
                Profile = profile
            })
        );
    }

    /// <summary>
    /// Reuses SetProfileContract, the contract type setProfile sends, but pairs it with
    /// RemoveProfileContractLogic, so the logic class alone decides between setting and removing.
    /// </summary>
    public object removeProfile(string profile)
    {
        Shared.Debug.Log.Debug($"removeProfile '{profile}'");
        // On web this throws before the contract is built, so no removal reaches the handler and
        // the caller gets the RPC error instead of a result.
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse<SetProfileContract>(
            new RemoveProfileContractLogic(new SetProfileContract()
            {
                Profile = profile
            })
        );
    }

    /// <summary>
    /// Web-gated, unlike setAutoSaml and setKeepCredentials below, which web clients may call.
    /// </summary>
    public object setAutoStart(bool autoStart)
    {
        Shared.Debug.Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse<SetAutoStartContract>(
            new SetAutoStartContractLogic(new SetAutoStartContract()
            {
                AutoStart = autoStart
            })
        );
    }

    /// <summary>
    /// No NotAllowedOnWeb call here, so web clients can change this setting.
    /// </summary>
    public object setAutoSaml(bool autoSaml)
    {
        Shared.Debug.Log.Debug($"SetAutoSaml to '{autoSaml}'");

        return incomingContractLogic.ContractResponse<SetAutoSamlContract>(
            new SetAutoSamlContractLogic(new SetAutoSamlContract()
            {
                AutoSaml = autoSaml
            })
        );
    }

    /// <summary>
    /// The RPC argument is named enabled, but it is stored in the contract's KeepCredentials
    /// property.
    /// </summary>
    public object setKeepCredentials(bool enabled)
    {
        Shared.Debug.Log.Debug($"SetKeepCredentials to '{enabled}'");
        return incomingContractLogic.ContractResponse<SetKeepCredentialsContract>(
            new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract()
            {
                KeepCredentials = enabled
            })
        );
    }

    /// <summary>
    /// Web-gated like setAutoStart; the flag is only forwarded, and what caching means is left to
    /// SetPinCachingContractLogic.
    /// </summary>
    public object setPinCaching(bool pinCaching)
    {
        Shared.Debug.Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse<SetPinCachingContract>(
            new SetPinCachingContractLogic(new SetPinCachingContract()
            {
                PinCaching = pinCaching
            })
        );
    }

    /// <summary>
    /// Check if user has given approval.
    /// </summary>
    public object verifyUserApproval(string _ = null)
    {
        // The unused placeholder parameter defaults to null, so this method and the others with
        // one accept either no argument or one ignored argument.
        Shared.Debug.Log.Debug("VerifyUserApproval");
        return incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(
            new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())
        );
    }

    /// <summary>
    /// Shares SetMimeUrlContractLogic and UrlContract with setMimeUrl but never sets AutoLogin, so
    /// that property keeps its default value here.
    /// </summary>
    public object setProvidedUrl(string url)
    {
        Shared.Debug.Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse<UrlContract>(
            new SetMimeUrlContractLogic(
                new UrlContract()
                {
                    Url = url
                }
            )
        );
    }

    /// <summary>
    /// Same UrlContract shape as setProvidedUrl, handled by ValidateUrlContractLogic instead of the
    /// set logic.
    /// </summary>
    public object validateUrl(string url)
    {
        Shared.Debug.Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse<UrlContract>(
            new ValidateUrlContractLogic(
                new UrlContract()
                {
                    Url = url
                }
            )
        );
    }

    /// <summary>
    /// The only URL method that fills AutoLogin; for example, setMimeUrl(url, true) sends Url = url
    /// and AutoLogin = true to SetMimeUrlContractLogic.
    /// </summary>
    public object setMimeUrl(string url, bool autoLogin)
    {
        Shared.Debug.Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse<UrlContract>(
            new SetMimeUrlContractLogic(
                new UrlContract()
                {
                    Url = url,
                    AutoLogin = autoLogin
                }
            )
        );
    }

    /// <summary>
    /// Not gated on web; compare systemInformation, which also carries a locale as part of a larger
    /// contract.
    /// </summary>
    public object setLocale(string locale)
    {
        Shared.Debug.Log.Debug($"setLocale to '{locale}'");
        return incomingContractLogic.ContractResponse<SetLocaleContract>(
            new SetLocaleContractLogic(
                new SetLocaleContract()
                {
                    Locale = locale
                }
            )
        );
    }

    /// <summary>
    /// Both booleans default to false, so a two-argument call sends the credentials with RememberMe
    /// and UseStoredCredentials both false.
    /// </summary>
    public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        // Only the username is logged; the password goes into the contract but not into the log
        // line.
        Shared.Debug.Log.Debug($"LoginCredentials with username '{username}'");
        // AppSettings.CryptoKey is read on every call and passed to the logic class beside the
        // contract, so a changed key takes effect on the next login.
        return incomingContractLogic.ContractResponse<LoginCredentialsContract>(
            new LoginCredentialsContractLogic(
                new LoginCredentialsContract()
                {
                    Username = username,
                    Password = password,
                    RememberMe = rememberMe,
                    UseStoredCredentials = useStoredCredentials
                },
                StatusProvider.AppSettings.CryptoKey
            )
        );
    }

    /// <summary>
    /// Sends a SAML contract with only LiveAppInstance set; switchUserExternal builds the same
    /// contract with SwitchUser set to true.
    /// </summary>
    public object loginSaml(string _ = null)
    {
        Shared.Debug.Log.Debug("LoginSaml");
        return incomingContractLogic.ContractResponse<LoginSamlContract>(
            new LoginSamlContractLogic(new LoginSamlContract()
            {
                LiveAppInstance = liveAppInstance
            })
        );
    }

    /// <summary>
    /// Uses the same LoginSamlContractLogic as loginSaml; SwitchUser = true is the only difference
    /// between the two contracts.
    /// </summary>
    public object switchUserExternal(string _ = null)
    {
        Shared.Debug.Log.Debug("SwitchUserExternal");
        return incomingContractLogic.ContractResponse<LoginSamlContract>(
            new LoginSamlContractLogic(new LoginSamlContract()
            {
                SwitchUser = true,
                LiveAppInstance = liveAppInstance
            })
        );
    }

    /// <summary>
    /// Sends only the thumbprint; Pin, CancelPin and Refresh stay unset on this
    /// LoginCertificateContract.
    /// </summary>
    public object loginCertificate(string thumbprint)
    {
        // The interpolated string has no placeholders, so the thumbprint is not logged.
        Shared.Debug.Log.Debug($"LoginCertificate");
        return incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificateContractLogic(
                new LoginCertificateContract()
                {
                    Thumbprint = thumbprint
                }
            )
        );
    }

    /// <summary>
    /// Shares LoginCertificatePinContractLogic with loginCertificatePinCancel; here only Pin is
    /// set, and the PIN itself is kept out of the log.
    /// </summary>
    public object loginCertificatePin(string pin)
    {
        Shared.Debug.Log.Debug("LoginCertificatePin");
        return incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(
                new LoginCertificateContract()
                {
                    Pin = pin
                }
            )
        );
    }

    /// <summary>
    /// Same logic class as loginCertificatePin, but sends CancelPin = true with no Pin, so one
    /// class handles both submit and cancel.
    /// </summary>
    public object loginCertificatePinCancel(string _ = null)
    {
        Shared.Debug.Log.Debug("LoginCertificatePinCancel");
        return incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(
                new LoginCertificateContract()
                {
                    CancelPin = true
                }
            )
        );
    }

    /// <summary>
    /// Requests a refresh of the certificate login.
    /// </summary>
    /// <param name="_">Empty. Not used.</param>
    public object loginCertificateRefresh(string _ = null)
    {
        Shared.Debug.Log.Debug("loginCertificateRefresh");
        return incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificateRefreshLogic(
                new LoginCertificateContract()
                {
                    Refresh = true
                }
            )
        );
    }

    /// <summary>
    /// The parameter is named pin but fills the MFA code contract; loginMfaFido2Pin sends the same
    /// contract type through a different logic class.
    /// </summary>
    public object loginMfaCode(string pin)
    {
        Shared.Debug.Log.Debug("LoginMfaCode");
        return incomingContractLogic.ContractResponse<LoginMfaCodeContract>(
            new LoginMfaCodeContractLogic(new LoginMfaCodeContract()
            {
                Pin = pin
            })
        );
    }

    /// <summary>
    /// No payload: an EmptyContract is enough because the logic class itself carries the FIDO2
    /// step.
    /// </summary>
    public object loginMfaFido2(string _ = null)
    {
        Shared.Debug.Log.Debug("LoginMfaFido2");
        return incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Same LoginMfaCodeContract as loginMfaCode; only the logic class differs, so the Pin property
    /// carries a FIDO2 PIN here.
    /// </summary>
    public object loginMfaFido2Pin(string pin)
    {
        Shared.Debug.Log.Debug("LoginMFaFido2Pin");
        return incomingContractLogic.ContractResponse<LoginMfaCodeContract>(
            new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract()
            {
                Pin = pin
            })
        );
    }

    /// <summary>
    /// Like loginMfaFido2, the request carries no data beyond which logic class handles it.
    /// </summary>
    public object loginMfaPush(string _ = null)
    {
        Shared.Debug.Log.Debug("LoginMfaPush");
        return incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Same contract and logic pair that ready sends on web start, here available on demand to any
    /// client.
    /// </summary>
    public object removeLoginError(string _ = null)
    {
        Shared.Debug.Log.Debug("removeLoginError");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RemoveLoginErrorContractLogic(new RespondGenericContract())
        );
    }

    /// <summary>
    /// The three commands that follow carry no data and differ only in the logic class they hand to
    /// ContractResponse.
    /// </summary>
    public object abortProfileSelection(string _ = null)
    {
        Shared.Debug.Log.Debug("AbortProfileSelection");
        return incomingContractLogic.ContractResponse<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()));
    }

    public object cancelAutoLogin(string _ = null)
    {
        Shared.Debug.Log.Debug("CancelAutoLogin");
        return incomingContractLogic.ContractResponse<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()));
    }

    public object cancelLogin(string _ = null)
    {
        Shared.Debug.Log.Debug("CancelLogin");
        return incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Goes directly to the handler instead of ContractResponse, returns nothing, and is not gated
    /// on web.
    /// </summary>
    public void logout(string _ = null)
    {
        Shared.Debug.Log.Debug("Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// NotAllowedOnWeb throws before the first await, so on web the returned Task faults with the
    /// LocalRpcException and SuspendAsync never runs.
    /// </summary>
    public async System.Threading.Tasks.Task suspendAsync(string _ = null)
    {
        Shared.Debug.Log.Debug("Suspend");
        NotAllowedOnWeb();
        await incomingContractLogic.SuspendAsync();
    }


    /// <summary>
    /// Synchronous counterpart of suspendAsync, also blocked on web before Resume is reached.
    /// </summary>
    public void resume(string _ = null)
    {
        Shared.Debug.Log.Debug("Resume");
        NotAllowedOnWeb();
        incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logs at Info rather than Debug, and on web it throws before Shutdown is called.
    /// </summary>
    public void quit(string _ = null)
    {
        Shared.Debug.Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();

        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// Passes the message id through unchanged in a MessageOfTheDayContract; the remaining respond
    /// methods send their id the same way, with interpretation left to each logic class.
    /// </summary>
    public object respondMotd(string id)
    {
        Shared.Debug.Log.Debug($"respondMotd with id: {id}");
        return incomingContractLogic.ContractResponse<MessageOfTheDayContract>(
            new RespondMotdContractLogic(
                new MessageOfTheDayContract()
                {
                    Id = id
                }
            )
        );
    }

    public object respondUnsupportedShortcut(string id)
    {
        Shared.Debug.Log.Debug($"respondUnsupportedShortcut with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondUnsupportedShortcutContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// activateUserAction and deactivateUserAction share UserActionContract and differ only in
    /// logic class; respondMfaPush also uses this contract type.
    /// </summary>
    public object activateUserAction(string id)
    {
        Shared.Debug.Log.Debug($"activateUserAction with id: {id}");
        return incomingContractLogic.ContractResponse<UserActionContract>(
            new ActivateActionContractLogic(
                new UserActionContract()
                {
                    Id = id
                }
            )
        );
    }

    public object deactivateUserAction(string id)
    {
        Shared.Debug.Log.Debug($"deactivateUserAction with id: {id}");
        return incomingContractLogic.ContractResponse<UserActionContract>(
            new DeactivateActionContractLogic(
                new UserActionContract()
                {
                    Id = id
                }
            )
        );
    }

    public object respondMessage(string id)
    {
        Shared.Debug.Log.Debug($"RespondMessage with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondMessageContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// The only respond method that carries free text; both id and reason go into the contract and
    /// into the debug log.
    /// </summary>
    public object respondReason(string id, string reason)
    {
        Shared.Debug.Log.Debug($"RespondReason with id:{id} and reason: {reason}");
        return incomingContractLogic.ContractResponse<RespondReasonContract>(
            new RespondReasonContractLogic(
                new RespondReasonContract()
                {
                    Id = id,
                    Reason = reason,
                }
            )
        );
    }

    /// <summary>
    /// The password is placed in the contract but left out of the log line, as in loginCredentials.
    /// </summary>
    public object respondRenewCredentials(string id, string password)
    {
        Shared.Debug.Log.Debug($"RespondRenewCredentials with id: {id}");
        return incomingContractLogic.ContractResponse<RespondCredentialsContract>(
            new RespondRenewCredentialsContractLogic(
                new RespondCredentialsContract()
                {
                    Id = id,
                    Password = password
                }
            )
        );
    }

    public object respondRenewCertificate(string id)
    {
        Shared.Debug.Log.Debug($"RespondRenewCertificate with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondRenewCertificateContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// Only the id is logged; the PIN travels in RespondCertificatePinContract alone.
    /// </summary>
    public object respondRenewCertificatePin(string id, string pin)
    {
        Shared.Debug.Log.Debug($"RespondRenewCertificatePin with id: {id}");
        return incomingContractLogic.ContractResponse<RespondCertificatePinContract>(
            new RespondRenewCertificatePinContractLogic(
                new RespondCertificatePinContract()
                {
                    Id = id,
                    Pin = pin
                }
            )
        );
    }

    public object respondRenewExternal(string id)
    {
        Shared.Debug.Log.Debug($"RespondRenewExternal with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondRenewExternalContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// respondMfaCode and respondMfaFido2Pin both fill RespondMfaContract with id and pin and
    /// differ only in logic class.
    /// </summary>
    public object respondMfaCode(string id, string pin)
    {
        Shared.Debug.Log.Debug($"RespondMfaCode with id: {id}");
        return incomingContractLogic.ContractResponse<RespondMfaContract>(
            new RespondMfaContractLogic(
                new RespondMfaContract()
                {
                    Id = id,
                    Pin = pin
                }
            )
        );
    }

    public object respondMfaFido2(string id)
    {
        Shared.Debug.Log.Debug($"RespondMfaFido2 with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondMfaFido2ContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    public object respondMfaFido2Pin(string id, string pin)
    {
        Shared.Debug.Log.Debug($"RespondMfaFido2Pin with id: {id}");
        return incomingContractLogic.ContractResponse<RespondMfaContract>(
            new RespondMfaFido2PinContractLogic(
                new RespondMfaContract()
                {
                    Id = id,
                    Pin = pin
                }
            )
        );
    }

    /// <summary>
    /// Uses UserActionContract rather than the generic response contract the other MFA responses
    /// use.
    /// </summary>
    public object respondMfaPush(string id)
    {
        Shared.Debug.Log.Debug($"RespondMfaPush with id: {id}");
        return incomingContractLogic.ContractResponse<UserActionContract>(
            new RespondMfaPushContractLogic(
                new UserActionContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// Same RespondCredentialsContract shape as respondRenewCredentials, handled by the
    /// enter-password logic instead.
    /// </summary>
    public object respondEnterPassword(string id, string password)
    {
        Shared.Debug.Log.Debug($"respondEnterPassword with id: {id}");
        return incomingContractLogic.ContractResponse<RespondCredentialsContract>(
            new RespondEnterPasswordContractLogic(
                new RespondCredentialsContract()
                {
                    Id = id,
                    Password = password
                }
            )
        );
    }

    /// <summary>
    /// Two overloads share this name: this one sends only the id, and the one with a pin sends
    /// RespondCertificatePinContract through the PIN logic class.
    /// </summary>
    public object respondEnterPasswordCertificate(string id)
    {
        Shared.Debug.Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondEnterPasswordCertificateContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// Overload picked when a pin is supplied; its log line matches the one-argument overload, so
    /// the log does not show which one ran.
    /// </summary>
    public object respondEnterPasswordCertificate(string id, string pin)
    {
        Shared.Debug.Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return incomingContractLogic.ContractResponse<RespondCertificatePinContract>(
            new RespondEnterPasswordCertificatePinContractLogic(
                new RespondCertificatePinContract()
                {
                    Id = id,
                    Pin = pin
                }
            )
        );
    }

    public object respondEnterPasswordExternal(string id)
    {
        Shared.Debug.Log.Debug($"respondEnterPasswordExternal with id:{id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondEnterPasswordExternalContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// Paired with respondCancelReconnectFallbackProfile; both send the same generic contract and
    /// differ only in logic class.
    /// </summary>
    public object respondReconnectFallbackProfile(string id)
    {
        Shared.Debug.Log.Debug($"respondReconnectFallbackProfile with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondReconnectFallbackProfile(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    public object respondCancelReconnectFallbackProfile(string id)
    {
        Shared.Debug.Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondCancelReconnectFallbackProfile(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    public object respondClientUpdate(string id)
    {
        Shared.Debug.Log.Debug($"respondClientUpdate with id: {id}");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondClientUpdateContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// The id is sent in the contract but not written to the log.
    /// </summary>
    public object respondProfileConfigurationUpdate(string id)
    {
        Shared.Debug.Log.Debug($"respondProfileConfigurationUpdate");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondProfileConfigurationUpdateContractLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// The log text says respondUserActionBack while the method is named triggerUserActionBack, so
    /// search for both when tracing calls.
    /// </summary>
    public object triggerUserActionBack(string id)
    {
        Shared.Debug.Log.Debug($"respondUserActionBack");
        return incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondUserActionBackLogic(
                new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    public object appTriggered(string id)
    {
        Shared.Debug.Log.Debug($"appTriggered with id: {id}");
        return incomingContractLogic.ContractResponse<AppTriggeredContract>(
            new AppTriggeredContractLogic(
                new AppTriggeredContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// The id defaults to null, so a call without arguments sends an AppCancelledContract whose Id
    /// is null.
    /// </summary>
    public object appCancelled(string id = null)
    {
        Shared.Debug.Log.Debug($"respondAppCancelled with id: {id}");
        return incomingContractLogic.ContractResponse<AppCancelledContract>(
            new AppCancelledContractLogic(
                new AppCancelledContract()
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// Returns the string from StatusProvider.SaveLogs directly instead of going through a
    /// contract, and is not gated on web.
    /// </summary>
    public string saveLogs(string _ = null)
    {
        Shared.Debug.Log.Debug("saveLogs");
        return StatusProvider.SaveLogs();
    }

    /// <summary>
    /// Takes no real input; the EmptyContract only satisfies ContractResponse's generic shape.
    /// </summary>
    public object getEntitlements(string _ = null)
    {
        Shared.Debug.Log.Debug("getEntitlements");
        return incomingContractLogic.ContractResponse<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Browser arrives as a structured BrowserInformation object and is stored as is; browser and
    /// host are sent in the contract but left out of the log.
    /// </summary>
    public object systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        Shared.Debug.Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");

        return incomingContractLogic.ContractResponse<SetSystemInformationContract>(
            new SetSystemInformationContractLogic(
                new SetSystemInformationContract()
                {
                    Locale = locale,
                    Os = os,
                    DeviceId = deviceId,
                    Browser = browser,
                    Host = host
                }
            )
        );
    }

    /// <summary>
    /// Goes straight to StatusProvider and returns nothing to the caller.
    /// </summary>
    public void portalBannerShown()
    {
        Shared.Debug.Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true, so no method here can clear the no-intro setting again.
    /// </summary>
    public void setNoIntroMessage()
    {
        Shared.Debug.Log.Debug("setNoIntroMessage received");
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Not gated by NotAllowedOnWeb, so web clients can call it; each call logs a warning before
    /// the reload runs.
    /// </summary>
    public void reloadWebProfiles()
    {
        Shared.Debug.Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }
    /// <summary>
    /// Does nothing unless isWeb is set. Otherwise, it logs a warning and throws
    /// LocalRpcException with error code -10, which StreamJsonRpc returns to the caller as
    /// an error response. Callers must invoke this before any work that has side effects.
    /// </summary>
    void NotAllowedOnWeb()
    {
        // When isWeb is false the method returns at once, so desktop calls continue into their
        // contract logic unaffected.
        if (!isWeb) return;

        Shared.Debug.Log.Warn("Web Client attempted an API that is not allowed.");
        // The thrown exception ends the calling method, so nothing after its NotAllowedOnWeb call
        // runs; the caller gets the "Not allowed" message.
        throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
    }
}

/*
 * Sends the client's requests to a controller's REST API and turns the replies into tokens, seeds,
 * certificates and script data. Each public method builds a request contract and, when it has a
 * claims token, a Bearer header from it. It then passes a "VERB:path" location to the injected
 * fetcher through Request, which turns HTTP 406 replies into an API-version exception.
 * Authentication replies go through RequestAuthenticationResponse, which keeps device scripts only
 * when a verified DNS-names JWT covers this controller's hostname by name or SHA-256 hash. The
 * only mutable state is a flag set when the controller rejects POST for OTP seed setup; after
 * that, seed requests use the GET form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// Each path is joined to an HTTP verb as "VERB:path" before it reaches the fetcher, and
        /// the {0}/{1} placeholders are filled by string.Format in the methods that use them.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The GET form puts the provider id in the query string and sends no body; it is used only
        /// once the POST form has been rejected.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// {0} is the upload id and {1} the controller hostname, both filled in by UploadLogs.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Set to true the first time the POST seed endpoint answers "not allowed". From then on,
        /// InitializeOtpSeed skips POST for the life of this instance.
        /// </summary>
        private bool _oldController;
        /// <summary>
        /// Controller hostname checked against verified DNS-names JWTs, both as plain text and as
        /// its SHA-256 hash.
        /// </summary>
        private readonly string _hostname;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// Wraps the claims token in an AuthTokenContract, adding the device claims token
        /// serialized by TokenParser when one is given, and encodes it through
        /// CreateAuthorizationBearer. Only the header's length is logged, never its content.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;
            if(deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token
                };
            }
            var authorizationHeader = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(claimsTokenContract)
            };
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");
            return authorizationHeader;
        }

        /// <summary>
        /// Serializes the contract to UTF-8 JSON and Base64-encodes it, so the header value is an
        /// encoded JSON object. Base64 grows the payload by a third: 300 JSON bytes become 400
        /// characters, or 407 with the "Bearer " prefix.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var content = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(content);
        }

        /// <summary>
        /// Every request except UploadLogs goes through here. An HTTP 406 is parsed into a
        /// NotAcceptableRestErrorContract and rethrown as
        /// ControllerApiVersionIncompatibleException, keeping the original as the inner exception;
        /// other exceptions pass through unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException notAcceptableException)
            {
                var notAcceptableContract = NotAcceptableRestErrorContract.FromBody(notAcceptableException.Body);
                throw new ControllerApiVersionIncompatibleException(notAcceptableException.Message, notAcceptableException, notAcceptableContract);
            }
        }

        /// <summary>
        /// Only forwards to the fetcher. _oldController is not reset, so the GET fallback for OTP
        /// seeds outlives a reconnection.
        /// </summary>
        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Verifies the JWT with the first embedded public key and, if that throws
        /// CryptographicException, with the second. The flag in the result is true only when the
        /// second key succeeded. A FormatException, or failure with both keys, is logged and yields
        /// (null, false), so the caller treats a bad token as absent rather than failing.
        /// </summary>
        private static (VerifiedDnsNamesContract VerifiedDnsNamesContract, bool TestKeyUsed) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, "-----BEGIN PUBLIC KEY-----\n" +
                                                          "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
                                                          "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
                                                          "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
                                                          "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
                                                          "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
                                                          "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
                                                          "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
                                                          "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
                                                          "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
                                                          "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
                                                          "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
                                                          "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
                                                          "-----END PUBLIC KEY-----"), false);
                }
                catch(CryptographicException e)
                {
                    try
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test key.");
                        // Success here marks the result as signed by the test key, which the
                        // caller accepts only for short-lived tokens.
                        return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, "-----BEGIN PUBLIC KEY-----\n" +
                                                              "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
                                                              "e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
                                                              "9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
                                                              "jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
                                                              "vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
                                                              "UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
                                                              "4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
                                                              "I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
                                                              "vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
                                                              "+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
                                                              "uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
                                                              "MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
                                                              "-----END PUBLIC KEY-----"), true);
                    }
                    catch(CryptographicException)
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. {e.Message}. Ignoring it.");
                    }
                }
            }
            catch(FormatException e)
            {
                Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
            }

            // Reached only when neither key verified the token or its format was rejected.
            return (null, false);
        }

        /// <summary>
        /// Returns true on the first token that verifies, is not expired, passes the test-key
        /// lifetime limit and lists the hostname in Names or its SHA-256 hash in Hashes. A token
        /// failing any check is skipped rather than fatal, and an empty list gives false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // Hashed once before the loop, so every token's Hashes are compared with the same
            // value.
            var controllerNameHashed = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {controllerNameHashed}");
            foreach(var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNamesContract, jwtSignedByTestKey) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if(verifiedDnsNamesContract == null)
                    continue;

                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNamesContract.Expiration}, " +
                          $"Names: {verifiedDnsNamesContract.Names.ToArrayString()}, Hashes: {verifiedDnsNamesContract.Hashes.ToArrayString()}");

                // Expiration is compared with DateTime.UtcNow, so it must be a UTC time for this
                // check to hold.
                if(verifiedDnsNamesContract.Expiration < DateTime.UtcNow)
                {
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                // Tokens signed by the test key must expire within seven days. One expiring in 3
                // days passes, while one expiring in 10 days is skipped (10 > 7) even though its
                // signature verified.
                if(jwtSignedByTestKey && (verifiedDnsNamesContract.Expiration - DateTime.UtcNow).TotalDays > 7)
                {
                    Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }

                // Plain string match against the hostname given to the constructor; a hash match
                // below counts the same.
                if(verifiedDnsNamesContract.Names.Contains(_hostname))
                {
                    return true;
                }
                if(verifiedDnsNamesContract.Hashes.Contains(controllerNameHashed))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Posts the contract, parses the returned claims token and copies the response fields into
        /// AuthenticationData. When script checksums arrive, they and every "runScript" on-demand
        /// claim are kept only if a verified DNS-names JWT covers this hostname. Otherwise both are
        /// dropped and the rest of the response is still returned.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            var authenticationResponseContract = Request<AuthenticationResponseContract, TContract>($"POST:{location}", authenticationContract, authorizationHeader, extraTimeout);
            var claimsToken = TokenParser.ParseClaimsToken(authenticationResponseContract.ClaimsToken);
            var onDemandClaims = authenticationResponseContract.OnDemandClaims;
            var deviceScriptChecksums = authenticationResponseContract.DeviceScriptChecksums;

            // With no checksums there is nothing to gate, so JWT checks are skipped and on-demand
            // claims pass through as received.
            if(deviceScriptChecksums.Count > 0)
            {
                if(authenticationResponseContract.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // Both rejection branches drop the same things, so no runScript claim is left
                    // without its script checksums.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if(!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponseContract.VerifiedDnsNamesJwts))
                {
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            return new AuthenticationData(claimsToken, onDemandClaims, deviceScriptChecksums, authenticationResponseContract.OnBoardingCookie, authenticationResponseContract.DnsServers, authenticationResponseContract.DnsSearchDomains, authenticationResponseContract.BlockLocalDnsRequests, authenticationResponseContract.EnforceWindowsNetworkProfileAsDomain, authenticationResponseContract.PasswordWarning, authenticationResponseContract.InactivityTimeoutMinutes, authenticationResponseContract.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// Tries the POST endpoint, which also carries the user's password, and falls back to GET
        /// when the controller answers "not allowed". The fallback is remembered in _oldController,
        /// so later calls go straight to GET and send no password.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if(_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            try
            {
                var content = new OtpInitializeRequestContract()
                {
                    UserPassword = password,
                    ProviderId = providerId.ToString()
                };
                
                var seedContent = Request<OtpInitializationResponseContract, object>(
                    $"POST:{UriInitializeOtpSeedPost}", content, authorizationHeader);

                return seedContent.ToSeed();
            }
            catch(HttpNotAllowedException)
            {
                // The flag is set before the retry, so the switch sticks even if the GET request
                // below throws.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }
        
        /// <summary>
        /// Uses the GET form: the provider id goes in the query string, with no body and no
        /// password.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var seedContent = Request<OtpInitializationResponseContract, object>(
                $"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", null, authorizationHeader);

            return seedContent.ToSeed();
        }

        /// <summary>
        /// The claims token is optional. Without one the request carries no Authorization header;
        /// the on-boarding cookie is copied onto the login contract first.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader authorizationHeader = null;
            if(claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(loginContract, authorizationHeader, UriAuthentication);
        }

        /// <summary>
        /// Only the new claims token is taken from the response; its other fields are ignored.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var authenticationResponseContract = Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh, null, authorizationHeader);
            return TokenParser.ParseClaimsToken(authenticationResponseContract.ClaimsToken);
        }

        /// <summary>
        /// Unlike the other calls, the header carries the device claims token beside the claims
        /// token, and the request gets an extra timeout of 5 passed to the fetcher.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            var extraTimeout = 5;

            try
            {
                var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
            
                var authorizationResponseContract = Request<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization, null, authorizationHeader, extraTimeout);
                return TokenParser.ParseAuthorizationData(authorizationResponseContract);
            }
            catch(ArgumentNullException)
            {
                // The device claims token's text form is logged for diagnosis, and the exception
                // is rethrown unchanged.
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken?.ToString());
                throw;
            }
           
        }

        /// <summary>
        /// Sends the provider's login contract without an Authorization header and converts the
        /// response into an OTP seed.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            var fetchAuthOtpSeedContract = Request<OtpInitializationResponseContract, LoginContract>("POST:" + UriInitializeOnBoardingOtpSeed, loginContract);

            return fetchAuthOtpSeedContract.ToSeed();
        }

        /// <summary>
        /// Attaches the OTP and the RADIUS state from the earlier step to the login contract. As in
        /// GetClaimsToken, the header is added only when a claims token exists, and script gating
        /// applies to the response.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.Otp = new OnBoardingOtp
            {
                Otp = otp,
                State = onBoardingRadiusState
            };

            AuthorizationHeader authorizationHeader = null;
            if(claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(loginContract, authorizationHeader, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// A non-empty info.State selects a RadiusOtpContract carrying that state; otherwise a
        /// plain OtpContract is sent. info.Timeout becomes the extra timeout, and only the claims
        /// token of the result is returned.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            OtpContract otpContract;
            
            if (!String.IsNullOrEmpty(info.State))
            {
                otpContract = new RadiusOtpContract()
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                otpContract = new OtpContract()
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId
                };
            }
            
            var authenticationData = RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout);
            return authenticationData.ClaimsToken;
        }

        /// <summary>
        /// A provider id equal to Guid.Empty is sent as null rather than as a GUID string. Only the
        /// claims token is kept from the response.
        /// </summary>
        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };
            var authenticationData = RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword);
            return authenticationData.ClaimsToken;
        }

        /// <summary>
        /// Posts the public key for signing; a null response yields null instead of throwing.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var publicKeyContract = new PublicKeyContract
            {
                PublicKey = publicKey
            };

            var certificateContract = Request<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}", publicKeyContract, authorizationHeader);

            return certificateContract?.Certificate;
        }

        /// <summary>
        /// Needs no claims token: the CA certificate is fetched without an Authorization header.
        /// </summary>
        public string GetCaCertificate()
        {
            Log.Debug($"Retrieve CaCertificate");
            var response = Request<CertificateContract, object>("GET:" + UriCaCertificate, null);
            return response?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug($"Retrieve next CaCertificate");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var response = Request<CertificateContract, object>("GET:" + UriNextCaCertificate, null, authorizationHeader);
            return response?.Certificate;
        }

        /// <summary>
        /// The name is percent-encoded into the path. A 404 becomes null, and other errors
        /// propagate.
        /// </summary>
        public ProviderNameObject GetProviderByName(string name)
        {
            var escapedName = Uri.EscapeDataString(name);

            try
            {
                return Request<ProviderNameObject, object>($"GET:{UriProviderNames}{escapedName}", null);
            }
            catch(HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike GetProviderByName, an IOException also maps to null, so a transport failure and
        /// an unknown id look the same to the caller.
        /// </summary>
        public ProviderNameObject GetProviderById(Guid id)
        {
            string escapedId = Uri.EscapeDataString(id.ToString());

            try
            {
                return Request<ProviderNameObject, object>(
                        $"GET:{UriProviderNamesId}{escapedId}", null);
            }
            catch(Exception e) when(e is HttpNotFoundException || e is System.IO.IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each name becomes a URL-encoded "name" query parameter: ["a b", "c"] produces
        /// "?name=a+b&amp;name=c". An empty sequence leaves "?name=" with no value.
        /// </summary>
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload)
        {
            Log.Debug($"Downloading scripts");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var response = Request<DeviceScriptFilesContract, object>(
                $"GET:{UriDeviceScriptsDownload}?name=" + string.Join("&name=",
                    scriptsToDownload.Select(WebUtility.UrlEncode)), null, authorizationHeader);
            return response.Data;
        }

        /// <summary>
        /// Calls the fetcher's Upload directly rather than Request, so a 406 here is not converted
        /// into ControllerApiVersionIncompatibleException.
        /// </summary>
        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug($"Uploading logs");
            var uri = string.Format(UriUploadLogs, id, controllerHostname);


            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            _fetcher.Upload(uri, filePath, authorizationHeader);
        }

        /// <summary>
        /// The response is read as object and discarded; failure shows only as a thrown exception.
        /// </summary>
        public void Logout(ClaimsToken claimsToken)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            Request<object, object>($"POST:{UriLogout}", null, authorizationHeader);
        }
    }
}

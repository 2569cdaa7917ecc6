/*
 * Talks to the backup server about liveness and licensing, and stores local user profiles. Every
 * server call builds a Ping request that carries the client certificate's RSA public key and the
 * user agent, and posts it to a path under _context.SoftwareAddress through _context.SappRequest.
 * Public methods hand private Try* workers or inline lambdas to TryServiceResponse or
 * TryServiceResponseAsync. The secured ping checks the server's reply by raw RSA recovery with the
 * server certificate's public key. License responses are turned either into a single flag or into
 * the capability flags of an ApplicationStatus, and registration creates or updates a
 * KnownUserProfile through _knownUserProfileRepository.
 */
using Autofac;

using Newtonsoft.Json;

using Sytetor.Backup.Desktop.ApplicationManager.Context;
using Sytetor.Backup.Desktop.ApplicationManager.RemoteService;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Enum;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Proxy;
using Sytetor.Backup.Desktop.Interoperability.Base.Request;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Helper;
using Sytetor.Backup.Desktop.Interoperability.Repository.Query;
using Sytetor.Backup.Desktop.Interoperability.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        /// <summary>
        /// Succeeds only when the server's reply, a base64 string, recovers under the public key of
        /// _context.ServerCertificate to exactly the UTF-8 text "Success". A non-OK status gives
        /// false without any decoding.
        /// </summary>
        public async Task<IServiceResponse<bool>> PingSecuredApiAsync()
        {
            return await TryServiceResponseAsync(async () =>
            {
                var request = new RequestModel<Ping>().WithUserAgent(_context.UserAgentInformation);
                request.Data = new Ping();
                // The key is sent as DER SubjectPublicKeyInfo, the same encoding used by each
                // request built in this class.
                request.Data.ClientPublicKey = this._context.ClientCertificate.GetRSAPublicKey().ExportSubjectPublicKeyInfo();

                // The response data is requested as a plain string because the recovery step below
                // expects base64 text.
                var response = await this._context.SappRequest.PostForObjectResponseAsync<RequestModel<Ping>, string>($"{this._context.SoftwareAddress}/app/alive", request);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Recovery uses the server certificate's key, not the client's. Text that is
                    // not valid base64, or a block that fails the padding checks in
                    // RecoverWithPublicKey, throws here instead of returning false.
                    var responseDecrypted = RecoverWithPublicKey(this._context.ServerCertificate.GetRSAPublicKey(), Convert.FromBase64String(response.Data));
                    // The comparison is exact and case-sensitive, so extra whitespace or different
                    // casing gives false.
                    return Encoding.UTF8.GetString(responseDecrypted) == "Success";
                }
                else
                {
                    return false;
                }


            }, false);
        }

        /// <summary>
        /// Applies the raw RSA public operation (data^e mod n) and strips PKCS#1 v1.5 padding,
        /// returning what the private-key holder wrapped. No hash or digest is checked. The key
        /// parts and the input are all read as unsigned big-endian integers.
        /// </summary>
        private static byte[] RecoverWithPublicKey(RSA rsa, byte[] data)
        {
            var parameters = rsa.ExportParameters(false);
            var modulus = new BigInteger(parameters.Modulus, isUnsigned: true, isBigEndian: true);
            var exponent = new BigInteger(parameters.Exponent, isUnsigned: true, isBigEndian: true);
            var value = new BigInteger(data, isUnsigned: true, isBigEndian: true);
            // Values at or above the modulus lie outside the RSA domain, so they are rejected
            // before the exponentiation.
            if (value >= modulus)
            {
                throw new CryptographicException();
            }
            // The leading zero byte of the PKCS#1 block is dropped by the conversion.
            var block = BigInteger.ModPow(value, exponent, modulus).ToByteArray(isUnsigned: true, isBigEndian: true);
            // For a 2048-bit key the modulus is 256 bytes, so a well-formed block 00 BT PS 00 M
            // must come out exactly 255 bytes long and start with block type 1 or 2. A result with
            // extra leading zeros converts to fewer bytes and is rejected.
            if (block.Length != parameters.Modulus.Length - 1 || (block[0] != 1 && block[0] != 2))
            {
                throw new CryptographicException();
            }
            // The search starts at index 1, past the block type, so it finds the zero that ends
            // the padding string.
            var separator = Array.IndexOf(block, (byte)0, 1);
            // A separator at index 9 or later means at least 8 padding bytes, at indices 1 to 8.
            // IndexOf returns -1 when no zero exists, which also fails this test. With the
            // separator at 9 in a 255-byte block, the message is 255 - 10 = 245 bytes, the largest
            // this check allows.
            if (separator < 9)
            {
                throw new CryptographicException();
            }
            // The bytes after the separator are copied into a new array. When the separator is the
            // last byte, the result is empty and is still accepted.
            return block.AsSpan(separator + 1).ToArray();
        }

        /// <summary>
        /// Counterpart of PingSecuredApiAsync against /outapp/alive, which does not check the
        /// reply's content.
        /// </summary>
        public async Task<IServiceResponse<bool>> PingOpenApiAsync()
        {
            return await TryServiceResponseAsync(TryPingOpenApi, false);
        }

        private async Task<bool> TryPingOpenApi()
        {
            var request = new RequestModel<Ping>().WithUserAgent(_context.UserAgentInformation);
            request.Data = new Ping();
            request.Data.ClientPublicKey = this._context.ClientCertificate.GetRSAPublicKey().ExportSubjectPublicKeyInfo();

            // The body is typed as TokenResult but never read here. Only an HTTP 200 makes the
            // ping count as successful.
            var response = await this._context.SappRequest.PostForObjectResponseAsync<RequestModel<Ping>, TokenResult>($"{this._context.SoftwareAddress}/outapp/alive", request);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// HardwareHelper's lookup runs synchronously inside TryServiceResponse, and AsTaskResult
        /// wraps that result for the Task return type.
        /// </summary>
        public async Task<IServiceResponse<string>> GetMacAddress()
        {
            return await TryServiceResponse(TryGetMacAddress, null).AsTaskResult();
        }

        private string TryGetMacAddress()
        {
            return HardwareHelper.GetMacAddress();
        }


        /// <summary>
        /// Passes through the License from /app/license-status. TryGetLicenseData yields null for
        /// any non-OK status.
        /// </summary>
        public async Task<IServiceResponse<License>> GetLicenseData()
        {
            return await TryServiceResponseAsync(TryGetLicenseData, null);
        }

        /// <summary>
        /// Reduces the license to one flag. See TryCheckLicenseAsync for which statuses count as
        /// true.
        /// </summary>
        public async Task<IServiceResponse<bool>> CheckLicenseAsync()
        {
            return await TryServiceResponseAsync(TryCheckLicenseAsync, false);
        }

        /// <summary>
        /// Unlike the other license calls, this one tests LicenseValidationResult rather than
        /// LicenseStatus. It also judges the reply by its Status field instead of the HTTP status
        /// code.
        /// </summary>
        public async Task<IServiceResponse<bool>> CheckLicenseValidationAsync()
        {
            return await TryServiceResponse(() =>
            {
                var request = new RequestModel<Ping>().WithUserAgent(_context.UserAgentInformation);
                request.Data = new Ping();
                request.Data.ClientPublicKey = this._context.ClientCertificate.GetRSAPublicKey().ExportSubjectPublicKeyInfo();

                // WaitAsyncResult resolves the post, so the lambda can return a plain bool to the
                // synchronous TryServiceResponse.
                var result = this._context.SappRequest.PostForObjectResponseAsync<RequestModel<Ping>, LicenseResponse>($"{this._context.SoftwareAddress}/app/license-status", request).WaitAsyncResult();

                if (result.Status == Interoperability.Enums.ResponseStatus.Success)
                {
                    return result.Data.Response.LicenseValidationResult == LicenseValidationResult.Valid;
                }

                return false;

            }, false).AsTaskResult();
        }

        /// <summary>
        /// Sets the capability flags and notice of an ApplicationStatus from the server's license
        /// status. It returns true whenever lookup and mapping finish, so the bool does not say
        /// whether the license is usable.
        /// </summary>
        public async Task<IServiceResponse<bool>> CheckLicenseAsync(IServiceRequest<ApplicationStatus?> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // GetValueOrDefault gives the type's default when the nullable is empty, so a
                // request without a status does not throw here.
                var applicationStatus = request.Data.GetValueOrDefault();
                var licenseData = await TryGetLicenseData();

                if (licenseData != null)
                {
                    // Only Active enables features. Inactive, Suspended and Terminated disable
                    // every capability and make the notice non-closable, differing only in the
                    // Turkish notice text. A status outside these four leaves applicationStatus as
                    // it came in.
                    switch (licenseData.LicenseStatus)
                    {
                        case LicenseStatus.Inactive:
                            applicationStatus.LicenseAvailable = false;
                            applicationStatus.IsAccessible = false;
                            applicationStatus.CanUpload = false;
                            applicationStatus.CanDownload = false;
                            applicationStatus.CanDelete = false;
                            applicationStatus.CanSignin = false;
                            applicationStatus.CanSignout = false;
                            applicationStatus.CanSignup = false;
                            applicationStatus.LicenseNoticeContent = "Lisans aktif değil.";
                            applicationStatus.LicenseNoticeClosable = false;
                            break;
                        case LicenseStatus.Active:
                            applicationStatus.LicenseAvailable = true;
                            applicationStatus.IsAccessible = true;
                            applicationStatus.CanUpload = true;
                            applicationStatus.CanDownload = true;
                            applicationStatus.CanDelete = true;
                            applicationStatus.CanSignin = true;
                            applicationStatus.CanSignout = true;
                            applicationStatus.CanSignup = true;
                            applicationStatus.LicenseNoticeClosable = true;
                            applicationStatus.LicenseNoticeContent = "Lisans aktif.";

                            // Both dates must be present. When the validity date falls on today's
                            // local date, the notice is replaced by one naming the expiry in
                            // MM.dd.yyyy, HH:mm:ss form and can't be closed. The .Date comparison
                            // ignores the validity date's time of day.
                            if (licenseData.LicenseValidityDate.HasValue &&
                                licenseData.LicenseExpiryDate.HasValue)
                            {
                                if (licenseData.LicenseValidityDate.Value.Date == DateTime.Now.Date)
                                {
                                    applicationStatus.LicenseNoticeContent = $"Lisans {licenseData.LicenseExpiryDate.Value.ToString("MM.dd.yyyy, HH:mm:ss")} tarihinde sonlanacak.";
                                    applicationStatus.LicenseNoticeClosable = false;
                                }
                            }
                            break;
                        case LicenseStatus.Suspended:
                            applicationStatus.LicenseAvailable = false;
                            applicationStatus.IsAccessible = false;
                            applicationStatus.CanUpload = false;
                            applicationStatus.CanDownload = false;
                            applicationStatus.CanDelete = false;
                            applicationStatus.CanSignin = false;
                            applicationStatus.CanSignout = false;
                            applicationStatus.CanSignup = false;
                            applicationStatus.LicenseNoticeContent = "Lisans askıya alınmış.";
                            applicationStatus.LicenseNoticeClosable = false;
                            break;
                        case LicenseStatus.Terminated:
                            applicationStatus.LicenseAvailable = false;
                            applicationStatus.IsAccessible = false;
                            applicationStatus.CanUpload = false;
                            applicationStatus.CanDownload = false;
                            applicationStatus.CanDelete = false;
                            applicationStatus.CanSignin = false;
                            applicationStatus.CanSignout = false;
                            applicationStatus.CanSignup = false;
                            applicationStatus.LicenseNoticeContent = "Lisans sonlandırılmış.";
                            applicationStatus.LicenseNoticeClosable = false;
                            break;
                    }
                }
                else
                {
                    // No license data, which means a non-OK response, is handled like an inactive
                    // license, with a notice that the status could not be fetched from the server.
                    applicationStatus.LicenseAvailable = false;
                    applicationStatus.IsAccessible = false;
                    applicationStatus.CanUpload = false;
                    applicationStatus.CanDownload = false;
                    applicationStatus.CanDelete = false;
                    applicationStatus.CanSignin = false;
                    applicationStatus.CanSignout = false;
                    applicationStatus.CanSignup = false;
                    applicationStatus.LicenseNoticeContent = "Lisans durumu sunucu üzerinden alınamadı.";
                    applicationStatus.LicenseNoticeClosable = false;

                }
                return true;

            }, false);
        }

        /// <summary>
        /// Shared by GetLicenseData and the ApplicationStatus mapping. It returns null for any
        /// non-OK HTTP status and, on 200, returns result.Data.Response as given.
        /// </summary>
        private async Task<License> TryGetLicenseData()
        {
            var request = new RequestModel<Ping>().WithUserAgent(_context.UserAgentInformation);
            request.Data = new Ping();
            request.Data.ClientPublicKey = this._context.ClientCertificate.GetRSAPublicKey().ExportSubjectPublicKeyInfo();

            var result = await this._context.SappRequest.PostForObjectResponseAsync<RequestModel<Ping>, LicenseResponse>($"{this._context.SoftwareAddress}/app/license-status", request);

            if (result.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return result.Data.Response;
            }

            return null;
        }

        /// <summary>
        /// Creates or updates a KnownUserProfile. See TryRegisterAsync for how an existing record
        /// is matched.
        /// </summary>
        public async Task<IServiceResponse<KnownUserProfile>> RegisterAsync(IServiceRequest<KnownUserProfile> request)
        {
            return await TryServiceResponseAsync<KnownUserProfile>(() => TryRegisterAsync(request), null);
        }

        public async Task<IServiceResponse<string>> GetCertificateThumbprint()
        {
            return await TryServiceResponse(TryGetCertificateThumbprint, null).AsTaskResult();
        }

        /// <summary>
        /// Exposes the thumbprint of the same client certificate whose public key each ping and
        /// license request sends.
        /// </summary>
        private string TryGetCertificateThumbprint()
        {
            return this._context.ClientCertificate.Thumbprint;
        }

        /// <summary>
        /// Only LicenseStatus.Active maps to true. The explicit false arms and the discard arm make
        /// every other value false, including unknown ones, as does any non-OK HTTP status.
        /// </summary>
        private async Task<bool> TryCheckLicenseAsync()
        {
            var request = new RequestModel<Ping>().WithUserAgent(_context.UserAgentInformation);
            request.Data = new Ping();
            request.Data.ClientPublicKey = this._context.ClientCertificate.GetRSAPublicKey().ExportSubjectPublicKeyInfo();

            var response = await this._context.SappRequest.PostForObjectResponseAsync<RequestModel<Ping>, LicenseResponse>($"{this._context.SoftwareAddress}/app/license-status", request);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return response.Data.Response.LicenseStatus switch
                {
                    LicenseStatus.Active => true,
                    LicenseStatus.Inactive => false,
                    LicenseStatus.Suspended => false,
                    LicenseStatus.Terminated => false,
                    _ => false,
                };
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Matching order: a non-zero Id wins and is looked up directly. Otherwise a non-blank
        /// UserName is matched together with an equal UserDomain. With neither, the profile is
        /// always created as new.
        /// </summary>
        private async Task<KnownUserProfile> TryRegisterAsync(IServiceRequest<KnownUserProfile> request)
        {
            KnownUserProfile existing;

            if (request.Data.Id != 0)
            {
                existing = await this._knownUserProfileRepository.GetAsync(request.Data.Id);
            }
            else if (!string.IsNullOrWhiteSpace(request.Data.UserName))
            {
                existing = await this._knownUserProfileRepository.FirstOrDefaultAsync(item => item.UserName == request.Data.UserName && item.UserDomain == request.Data.UserDomain);
            }
            else
            {
                existing = null;
            }

            // When nothing matched, including an Id lookup that yields null, the incoming profile
            // is stored as given, stamped with the local creation time.
            if (existing == null)
            {
                request.Data.CreatedAt = DateTime.Now;

                return await this._knownUserProfileRepository.CreateAsync(request.Data);
            }
            else
            {
                // On update only the identity and folder-path fields are copied onto the stored
                // record, so its Id and CreatedAt keep their stored values. The stored entity, not
                // request.Data, is what gets saved and returned.
                existing.UserDomain = request.Data.UserDomain;
                existing.UserDnsDomain = request.Data.UserDnsDomain;
                existing.UserName = request.Data.UserName;
                existing.DesktopPath = request.Data.DesktopPath;
                existing.DocumentsPath = request.Data.DocumentsPath;
                existing.ImagesPath = request.Data.ImagesPath;
                existing.VideosPath = request.Data.VideosPath;
                existing.MusicPath = request.Data.MusicPath;

                return await this._knownUserProfileRepository.UpdateAsync(existing);
            }
        }
    }
}

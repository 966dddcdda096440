/*
 * Reads a Drive account's storage quota and downloads its files with the Drive v3 client, signed in
 * with the account's stored access and refresh tokens.
 */
using System.IO;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Services;

namespace Cloud.Classes
{
    /// <summary>
    /// Wraps one Drive v3 client authorized with a CloudAccountVo's stored tokens; the constructor
    /// builds it once, and GetAccountInfo and DownloadFile both send their requests through that
    /// same client.
    /// </summary>
    public class CloudServicev2
    {
        private string ClientId = @"YOUR_CLIENT_ID.apps.googleusercontent.com";
        private string ClientSecret = "YOUR_CLIENT_SECRET";
        private DriveService service;
        private CloudAccountVo cloudAccount;

        /// <summary>
        /// The flow carries the client id, secret and token URL that UserCredential uses to refresh
        /// the access token from RefreshToken; accountEmail serves as the credential's user key.
        /// </summary>
        public CloudServicev2(CloudAccountVo cv)
        {
            cloudAccount = cv;
            var flow = new GoogleAuthorizationCodeFlow(new GoogleHosts.FlowInitializer
            {
                ClientSecrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                Scopes = new[] { DriveService.Scope.Drive, DriveService.Scope.DriveFile }
            });
            var credential = new UserCredential(flow, cv.accountEmail, new TokenResponse
            {
                AccessToken = cv.a_token,
                RefreshToken = cv.r_token
            });
            // The service base address and the flow's URLs both pass through GoogleHosts.Url, so
            // setting XFORMS_GOOGLE redirects every request; the back-off policy retries with
            // growing delays after exceptions and 503 responses.
            service = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                BaseUri = GoogleHosts.Url("https://www.googleapis.com/drive/v3/"),
                ApplicationName = "CloudSuper",
                DefaultExponentialBackOffPolicy = Google.Apis.Http.ExponentialBackOffPolicy.Exception | Google.Apis.Http.ExponentialBackOffPolicy.UnsuccessfulResponse503
            });
        }

        // The account with its Drive storage limit and usage filled in.
        public CloudAccountVo GetAccountInfo()
        {
            var request = service.About.Get();
            // Limiting Fields to storageQuota asks Drive for only that part of the About resource;
            // a missing quota leaves both figures null.
            request.Fields = "storageQuota";
            var quota = request.Execute().StorageQuota;
            // A new object is returned, so the account passed to the constructor keeps its old
            // figures.
            return new CloudAccountVo
            {
                accountType = cloudAccount.accountType,
                accountName = cloudAccount.accountName,
                accountEmail = cloudAccount.accountEmail,
                accountNote = cloudAccount.accountNote,
                r_token = cloudAccount.r_token,
                a_token = cloudAccount.a_token,
                CloudBytesTotal = quota?.Limit,
                CloudBytesUsed = quota?.Usage
            };
        }

        // The file's content; a failed download throws its error.
        public byte[] DownloadFile(string fileId)
        {
            using (var stream = new MemoryStream())
            {
                // DownloadWithStatus blocks until the download ends, writing the bytes into the
                // memory stream that ToArray then copies out.
                var progress = service.Files.Get(fileId).DownloadWithStatus(stream);
                if (progress.Status == DownloadStatus.Failed)
                    throw progress.Exception;
                return stream.ToArray();
            }
        }
    }
}

/*
 * Wraps Google Drive v3 access for one cloud account. Initial turns the account's stored access
 * and refresh tokens into a credential and builds the DriveService that every Drive call below
 * uses, so it must run before any of them. The lookup-first creators (CreateGallery, the
 * four-argument CreateDirectory and the byte-array CreateFile) reuse an item with the same name
 * under the same parent, so running Sync again does not duplicate folders or files. Sync uploads a
 * gallery by building the remote folder tree segment by segment and recording each folder or file
 * id in the local data service. Many methods catch exceptions and return null, false, an empty
 * value or partial results instead.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;

[assembly: Dependency(typeof(XForms.Classes.CloudService))]
namespace XForms.Classes
{
    /// <summary>
    /// The assembly-level Dependency attribute registers this class, so DependencyService.Get
    /// resolves it through the parameterless constructor, and Initial then has to be called before
    /// any Drive call.
    /// </summary>
    public class CloudService : ICloudInterface
    {

       
        private string[] Scopes = { DriveService.Scope.Drive};
         private string ClientId = @"YOUR_CLIENT_ID.apps.googleusercontent.com";
        private string ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Null until Initial runs; every Drive method dereferences it.
        /// </summary>
        private Google.Apis.Drive.v3.DriveService service ;
        /// <summary>
        /// Sent as redirect_uri when exchanging an authorization code; OAuth requires it to match
        /// the redirect used when the code was requested.
        /// </summary>
        private const string redirect_uri = "http://127.0.0.1:9004";
        private CloudAccountVo cloudAccount = null;
        public CloudService()
        {
         
           
        }
       
        public CloudService(CloudAccountVo cv)
        {
            // Builds the Drive client right away, so an instance made this way is ready for Drive
            // calls.
            Initial(cv);
        }

        public void Initial(CloudAccountVo cv)
        {
            cloudAccount = cv;

            // The flow carries the client credentials and scopes that the credential needs when it
            // asks for a new access token.
            var flow = new GoogleAuthorizationCodeFlow(new Cloud.Classes.GoogleHosts.FlowInitializer
            {
                ClientSecrets = new ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                },
                Scopes = new[] { DriveService.Scope.Drive, DriveService.Scope.DriveFile }
            });
            // Wraps the stored tokens for the account's email, so the client library can renew the
            // access token from the refresh token without a new login.
            UserCredential credential = new UserCredential(flow, cv.accountEmail, new TokenResponse()
            {
                AccessToken = cv.a_token,
                RefreshToken = cv.r_token
            });

            // Requests are retried with exponential back-off when they throw or when the server
            // answers 503.
            service = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = Cloud.Classes.GoogleHosts.Url("https://www.googleapis.com/drive/v3/"),
                ApplicationName = "CloudSuper",
                DefaultExponentialBackOffPolicy = Google.Apis.Http.ExponentialBackOffPolicy.Exception | Google.Apis.Http.ExponentialBackOffPolicy.UnsuccessfulResponse503
            });
        }

        /// <summary>
        /// Escapes a value for a single-quoted Drive query literal. Backslashes are doubled before
        /// quotes are escaped; in the reverse order the backslash added before each quote would be
        /// doubled as well. Example: a\b'c becomes a\\b\'c. A null value is returned as null.
        /// </summary>
        private static string EscapeQuery(string value)
        {
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Trades a refresh token for a new access token through a form-encoded POST to the token
        /// endpoint. Any failure, including a response that does not deserialize into a token, ends
        /// in the catch and returns null.
        /// </summary>
        public async Task<string> refreshAccessToken(string refreshtoken)
        {
            try
            {
                StringContent content = new StringContent("refresh_token=" + refreshtoken + "&client_id=" + ClientId +
                 "&client_secret=" + ClientSecret + "&grant_type=refresh_token");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                using HttpClient httpclient = new HttpClient();
                using HttpResponseMessage tokenResponse = await httpclient.PostAsync(Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/o/oauth2/token"), content);
                var stringResponse = await tokenResponse.Content.ReadAsStringAsync();
                var token = await ExtractAccessToken(stringResponse);
                return token.AccessToken;
            }
            catch (Exception ex)
            { return null; }
           
        }
        /// <summary>
        /// extract access token
        /// </summary>
        /// <param name="input">string from token response</param>
        /// <returns>token</returns>
        private async Task<Token> ExtractAccessToken(string input)
        {
            // Deserializes the token endpoint's JSON into a Token; there is no await, so the task
            // is already complete when it is returned.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Token>(input);
            
        }

        /// <summary>
        /// Returns the root-level folder with this name if one exists; otherwise it creates the
        /// folder in My Drive's root. It returns null when listing the root fails or when the
        /// create call throws.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File CreateGallery(string _name,string _description)
        {
            var folders = GetFoldersInRoot();
            // GetFoldersInRoot signals a failed listing with null, which is distinct from an empty
            // root, so creation is skipped instead of possibly duplicating a folder.
            if (folders == null)
                return null;
            foreach(var f in folders)
            {
                if(f.Name == _name)
                    return f;
            }
            // root is the default
            string _parent = "root";
            Google.Apis.Drive.v3.Data.File file = null;
            Google.Apis.Drive.v3.Data.File _file = new Google.Apis.Drive.v3.Data.File();
            _file.Name = _name;
            _file.Description = _description;
            _file.MimeType = "application/vnd.google-apps.folder";
            List<string> parents = new List<string>();
            parents.Add(_parent);
            _file.Parents = parents;
            try
            {
                file = service.Files.Create(_file).Execute();
            }
            catch (Exception e)
            {
            }
            return file;
        }

      

        /// <summary>
        /// Checks for a non-trashed folder with this exact name directly under the parent id. A
        /// failed query is reported as false, the same as "not found".
        /// </summary>
        public bool IsDirectoryExists(string _name,string _description,string _parent)
        {
            try
            {
                FilesResource.ListRequest list = service.Files.List();
                list.PageSize = 1000;
                list.Fields = "files(id, name)";
               
                  
                // Names and parent ids pass through EscapeQuery, so a quote in a folder name such
                // as Bob's cannot end the literal early.
                list.Q = "trashed=false and mimeType = 'application/vnd.google-apps.folder' and '"+ EscapeQuery(_parent) + "' in parents and name = '"+ EscapeQuery(_name) + "'";
                FileList filesList = list.Execute();
                if (filesList.Files.Count > 0)
                {
                    return true;
                    
                }
                else { return false; }

            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Same query as IsDirectoryExists, but returns the first match with only id and name
        /// filled in. It returns null when nothing matches or the query fails.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File FindDirectory(string _name, string _description, string _parent)
        {
            try
            {
                FilesResource.ListRequest list = service.Files.List();
                list.PageSize = 1000;
                list.Fields = "files(id, name)";


                list.Q = "trashed=false and mimeType = 'application/vnd.google-apps.folder' and '" + EscapeQuery(_parent) + "' in parents and name = '" + EscapeQuery(_name) + "'";
                FileList filesList = list.Execute();
                if (filesList.Files.Count > 0)
                {
                    return filesList.Files.FirstOrDefault();

                }
                else { return null; }

            }
            catch (Exception e)
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches the file's metadata with a Get request and then downloads its media through that
        /// same request, 256 KiB per chunk, into memory, logging progress to debug output.
        /// </summary>
        public MemoryStream Download(string fileId)
        {
            var request = service.Files.Get(fileId);
            Google.Apis.Drive.v3.Data.File file = request.Execute();

            
            var exportRequest = service.Files.Export(fileId, file.MimeType);
            MemoryStream stream = new MemoryStream();
            request.MediaDownloader.ChunkSize = 256 * 1024;
            request.MediaDownloader.ProgressChanged +=
                    (progress) =>
                    {
                        switch (progress.Status)
                        {
                            case DownloadStatus.Downloading:
                                {
                                    Debug.WriteLine(progress.BytesDownloaded);
                                    break;
                                }
                            case DownloadStatus.Completed:
                                {
                                    Debug.WriteLine("Download complete.");
                                    break;
                                }
                            case DownloadStatus.Failed:
                                {
                                    Debug.WriteLine("Download failed.");
                                    break;
                                }
                        }
                    };
            // Download blocks until the transfer ends, so the stream is complete here and is
            // rewound to position 0 for the caller.
            request.Download(stream);
            stream.Position = 0;
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            stream.Position = 0;

            return stream;
        }

        /// <summary>
        /// Downloads the file from the WebContentLink in its metadata, using a standalone
        /// MediaDownloader over the same service. The returned stream is rewound to 0.
        /// </summary>
        public MemoryStream DownloadMedia(string fileId)
        {
            Google.Apis.Drive.v3.Data.File file = service.Files.Get(fileId).Execute();

            MemoryStream stream = new MemoryStream();
            var downloader = new MediaDownloader(service);
            downloader.ChunkSize = 256 * 1024;
            downloader.ProgressChanged +=
                    (progress) =>
                    {
                        switch (progress.Status)
                        {
                            case DownloadStatus.Downloading:
                                {
                                    Debug.WriteLine(progress.BytesDownloaded);
                                    break;
                                }
                            case DownloadStatus.Completed:
                                {
                                    Debug.WriteLine("Download complete.");
                                    break;
                                }
                            case DownloadStatus.Failed:
                                {
                                    Debug.WriteLine("Download failed.");
                                    break;
                                }
                        }
                    };
            downloader.Download(file.WebContentLink,stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Looks up a non-folder file by exact name under the parent. modifiedTime is requested
        /// because CreateFile compares it with the local timestamp. It returns null on no match or
        /// on error.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File FindFile(string _name, string _description, string _parent)
        {
            try
            {
                FilesResource.ListRequest list = service.Files.List();
                list.PageSize = 1000;
                list.Fields = "files(id, name,modifiedTime)";


                list.Q = "trashed=false and mimeType != 'application/vnd.google-apps.folder' and '" + EscapeQuery(_parent) + "' in parents and name = '" + EscapeQuery(_name) + "'";
                FileList filesList = list.Execute();
                if (filesList.Files.Count > 0)
                {
                    return filesList.Files.FirstOrDefault();

                }
                else { return null; }

            }
            catch (Exception e)
            {
                return null;
            }
        }
        /// <summary>
        /// Find-or-create for a folder under a parent id. An existing folder is returned as found,
        /// with only id and name; a new one is created with the given description. A failed create
        /// returns null, so callers that read .Id from the result throw.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File CreateDirectory(string _name, string _description, string _parent, string _parentName)
        {
            Google.Apis.Drive.v3.Data.File existing = FindDirectory(_name, _description, _parent);
            if(existing != null)
            {
                return existing;
            }
            Google.Apis.Drive.v3.Data.File file = null;
            Google.Apis.Drive.v3.Data.File _file = new Google.Apis.Drive.v3.Data.File();
            _file.Name = _name;
            _file.Description = _description;
            _file.MimeType = "application/vnd.google-apps.folder";
            List<string> parents = new List<string>();
            parents.Add(_parent);
            _file.Parents = parents;
            try
            {
                file = service.Files.Create(_file).Execute();
            }
            catch (Exception e)
            {

            }
            return file;
        }
        /// <summary>
        /// Lists non-trashed folders directly in My Drive's root in one request of up to 1000
        /// results; nextPageToken is not requested, so later pages are not read. It returns null on
        /// error and an empty list when there are none.
        /// </summary>
        public List<Google.Apis.Drive.v3.Data.File> GetFoldersInRoot()
        {
            List<Google.Apis.Drive.v3.Data.File> lst = new List<Google.Apis.Drive.v3.Data.File>();
            try
            {
                FilesResource.ListRequest list = service.Files.List();
                list.PageSize = 1000;
                list.Fields = "files(id, name,thumbnailLink,iconLink,webContentLink,webViewLink,modifiedTime,mimeType,description,trashed)";


                list.Q = "trashed=false and mimeType = 'application/vnd.google-apps.folder' and 'root' in parents";
                FileList filesList = list.Execute();
                foreach (var x in filesList.Files)
                {
                    lst.Add(x);
                }
            }
            catch (Exception e)
            {
                return null;
            }
            return lst;
        }
        /// <summary>
        /// Replaces the content of an existing file and sets its name and description. It returns
        /// the file id only when the upload reports Completed; a failed upload or an exception
        /// returns an empty string.
        /// </summary>
        public string UpdateFile(string _name, string _description, string _fileId, string _parent, byte[] byteArray)
        {
            string fId = string.Empty;
            Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
            body.Name = _name;
            body.Description = _description;
            try
            {
                var progress = service.Files.Update(body, _fileId,  new MemoryStream(byteArray),""
                ).Upload();
                if (progress.Status != Google.Apis.Upload.UploadStatus.Completed)
                    return fId;
                return _fileId;
            }
            catch (Exception e)
            {
                return fId;
            }
        }
        /// <summary>
        /// Uploads bytes as a new file under the parent, or reconciles with an existing file of the
        /// same name. It returns the Drive id, or an empty string when the new upload throws.
        /// </summary>
        public string CreateFile(string _name, string _description, string _parent, byte[] byteArray,DateTime LastModified)
        {


            Google.Apis.Drive.v3.Data.File existingFile = FindFile(_name, _description, _parent);
            if(existingFile != null)
            {
                // Uploads again only when the local copy is newer. Example: remote modified 10:00
                // and local 10:05 gives an update; equal times return the existing id without
                // uploading. When ModifiedTime is null, the lifted comparison is false and the
                // existing id is returned.
                if(existingFile.ModifiedTime <LastModified )
                {
                    return UpdateFile(_name, _description, existingFile.Id, _parent, byteArray); 
                }
                else { return existingFile.Id; }
                 
            }
            Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
            body.Name = _name;
            body.Description = _description;
            List<string> parents = new List<string>();
            parents.Add(_parent);
            body.Parents = parents;
            try
            {
                var request = service.Files.Create(body, new MemoryStream(byteArray),"");
                // Limiting the response to id is enough, because only ResponseBody.Id is read
                // after the upload.
                request.Fields = "id";
                request.Upload();
                return request.ResponseBody.Id;
            }
            catch (Exception e)
            {
                return "";
            }
        }
        /// <summary>
        /// Deletes one item by id; any exception yields false instead of propagating.
        /// </summary>
        public bool DeleteFile(string fileId)
        {
            bool result = false;
            try
            {
                service.Files.Delete(fileId).Execute();
                result = true;
            }
            catch (Exception ex)
            {
               
            }
            return result;
        }
        /// <summary>
        /// Removes the entries depth-first: for a folder, its children are listed with GetFiles and
        /// deleted through this method before the folder itself. Exceptions propagate, so a failure
        /// stops the loop after earlier deletions have already happened.
        /// </summary>
        public void DeleteFiles(List<FileVo> lst)
        {
            foreach(var x in lst)
                {
                if (x.isFolder)
                {
                    DeleteFiles(GetFiles("", x.Id, FileType.ALL).Select(g => new FileVo
                    {
                        isFolder = g.MimeType == "application/vnd.google-apps.folder",
                        Name = g.Name,
                        Id = g.Id
                    }).ToList());
                   
                }
                service.Files.Delete(x.Id).Execute();
                    }
        }
        /// <summary>
        /// Creates a metadata-only item, with no content, whose name is prefixed to the given text
        /// and whose MIME type is the Drive app-data type.
        /// </summary>
        public  void Write(string t)
        {
            // writing to a new file
            Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
            body.Name = "Project plan: " + t;
            body.MimeType = "application/vnd.google-apps.drive-sdk";
            body.ModifiedTime = DateTime.Now;
            var request = service.Files.Create(body);
            request.Fields = "id";
            request.Execute();

        }
       
        public void SyncFile(FileVo f)
        {
           
        }
        /// <summary>
        /// Uploads a gallery's pending entries, those whose LastUploaded is earlier than
        /// LastModified, in three passes: folders, then groups, then files. It returns true only if
        /// every pass finishes without an exception; database updates made before a failure remain.
        /// </summary>
        public bool Sync(GalleryVo gallery)
        {
            bool sync = false;
            DAL.DataService db = new DAL.DataService();
            // The gallery becomes a root-level folder named after the gallery. If creation fails,
            // this is null, and the first pending entry throws on parentFolder.Id into the catch.
            Google.Apis.Drive.v3.Data.File folderGallery = CreateGallery(gallery.Name, gallery.Name);
            // Local root path used to build the folder paths stored in the database; it is never
            // sent to Drive.
            var root =DependencyService.Get<IFileInterface>().GetRoot();
            try
            {
                
                // Take(10) runs before OrderBy, so each pass handles the first ten pending entries
                // in list order, then sorts those ten by Path.
                foreach (var x in gallery.SelectedFiles.Where(x => x.isFolder == true && x.LastUploaded<x.LastModified).Take(10).OrderBy(x => x.Path))
                {
                    
               
                    Google.Apis.Drive.v3.Data.File parentFolder = folderGallery;
                    string folderPath = root;
                    if(!string.IsNullOrEmpty(x.Path))
                    {
                        // Each '/'-separated segment is found or created under the previous one.
                        // Example: Path "a/b" and Name "c" give the folders gallery/a, gallery/a/b
                        // and gallery/a/b/c, recorded as root/a, root/a/b and root/a/b/c.
                        string[] pathParts = x.Path.Split('/');
                        parentFolder = folderGallery;
                        foreach (string part in pathParts)
                        {
                            parentFolder = CreateDirectory(part, part, parentFolder.Id, parentFolder.Name);
                            folderPath = folderPath + "/" + part;
                            db.UpdateUploadedSelectedFolder_Gallery(gallery, folderPath,parentFolder.Name,parentFolder.Id);

                        }
                        
                    }
                    var newFolder = CreateDirectory(x.Name, x.Name, parentFolder.Id,parentFolder.Name);
                    folderPath = folderPath + "/" + x.Name;
                    db.UpdateUploadedSelectedFolder_Gallery(gallery, folderPath, newFolder.Name, newFolder.Id);
                }


                // Group entries become folders named by GroupName, placed under their Path
                // segments in the same way as folders.
                foreach (var x in gallery.SelectedFiles.Where(x => x.isGroup == true && x.LastUploaded < x.LastModified).Take(10).OrderBy(x => x.Path))
                {


                    Google.Apis.Drive.v3.Data.File parentFolder = folderGallery;
                    string folderPath = root;
                    if (!string.IsNullOrEmpty(x.Path))
                    {
                        string[] pathParts = x.Path.Split('/');
                        parentFolder = folderGallery;
                        foreach (string part in pathParts)
                        {
                            parentFolder = CreateDirectory(part, part, parentFolder.Id, parentFolder.Name);
                            folderPath = folderPath + "/" + part;
                            db.UpdateUploadedSelectedFolder_Gallery(gallery, folderPath, parentFolder.Name, parentFolder.Id);
                        }
                    }
                    var newFolder = CreateDirectory(x.GroupName, x.GroupName, parentFolder.Id, parentFolder.Name);
                    folderPath = folderPath + "/" + x.GroupName;
                    db.UpdateUploadedSelectedFolder_Gallery(gallery, folderPath, newFolder.Name, newFolder.Id);
                }
                // file
                foreach (var f in gallery.SelectedFiles.Where(x => x.isFolder == false && x.LastUploaded < x.LastModified).Take(10).OrderBy(x => x.Path))
                {
                    // A file goes under its Path folders and then, if it has one, under a folder
                    // for its GroupName, matching the tree built by the earlier passes.
                    Google.Apis.Drive.v3.Data.File parentFolder = folderGallery;
                    if (!string.IsNullOrEmpty(f.Path))
                    {
                        string[] pathParts = f.Path.Split('/');
                        foreach (string part in pathParts)
                        {
                            parentFolder = CreateDirectory(part, part, parentFolder.Id, parentFolder.Name);
                        }
                    }
                   
                    if (!string.IsNullOrEmpty(f.GroupName))
                    {
                        parentFolder = CreateDirectory(f.GroupName, f.GroupName, parentFolder.Id, parentFolder.Name);
                       
                    }



                    // CreateFile uploads, updates or skips based on the timestamps; only a
                    // non-empty id is stored as cId and written to the database.
                    string id = CreateFile(f.Name, f.Name, parentFolder.Id, f.byteArray, f.LastModified);
                    if (!string.IsNullOrEmpty(id))
                    {
                        f.cId = id;
                        db.UpdateUploadedSelectedFile_Gallery(gallery, f);

                    }


                }
                sync = true;
            }
            catch (Exception e)
            {

            }
            return sync;
        }
        /// <summary>
        /// Lists non-trashed items matching the filters, following nextPageToken 100 items at a
        /// time until no token is returned. Example: search "cat", folder "abc" and FileType.File
        /// produce trashed=false and 'abc' in parents and mimeType != folder and name contains
        /// 'cat'. FileType.ALL adds no MIME filter. An error returns the items collected before it.
        /// </summary>
        public List<Google.Apis.Drive.v3.Data.File> GetFiles(string search,string FolderId, FileType fileType)
        {
            List<Google.Apis.Drive.v3.Data.File> lst = new List<Google.Apis.Drive.v3.Data.File>();
            try
            {
                FilesResource.ListRequest list = service.Files.List();
                list.PageSize = 100;
                list.Fields = "nextPageToken, files(id, name,thumbnailLink,iconLink,webContentLink,webViewLink,modifiedTime,mimeType,description,size,trashed)";

                

            string query = "trashed=false";
                if(!string.IsNullOrEmpty(FolderId))
                {
                    query = query + " and '" + EscapeQuery(FolderId) + "' in parents";
                }
                if(fileType == FileType.File)
                {
                    query += " and mimeType != 'application/vnd.google-apps.folder'";
                }
                if(fileType == FileType.Folder)
                {
                    query += " and mimeType = 'application/vnd.google-apps.folder'";
                }
               
                if (!string.IsNullOrEmpty(search))
                {
                    query = query + " and name contains '" + EscapeQuery(search) + "'";
                }
                list.Q = query;
               
             
                FileList filesList = list.Execute();
                while (filesList != null)
                {
                    foreach(var f in filesList.Files)
                    {
                        lst.Add(f );
                    }
                    if (filesList.NextPageToken == null)
                    {
                        break;
                    }
                    list.PageToken = filesList.NextPageToken;
                    filesList = list.Execute();
                }
            }
            catch (Exception e)
            {

            }
            return lst;
        }
        /// <summary>
        /// Resolves a root-level folder name to the id of the first match, then lists that folder's
        /// contents through GetFiles. It returns an empty list if no folder matches or the lookup
        /// fails.
        /// </summary>
        public List<Google.Apis.Drive.v3.Data.File> GetFilesByFolderName(string search, string FolderName, FileType fileType)
        {
            string FolderId =string.Empty;
            try
            {
                FilesResource.ListRequest list = service.Files.List();
                list.PageSize = 100;
                list.Fields = "nextPageToken, files(id, name,thumbnailLink,iconLink,webContentLink,webViewLink,modifiedTime,mimeType,description,trashed)";
                list.Q = "trashed=false and mimeType = 'application/vnd.google-apps.folder' and 'root' in parents and name ='" + EscapeQuery(FolderName) + "'";
                FileList filesList = list.Execute();
                if (filesList != null)
                {
                    foreach (var f in filesList.Files)
                    {
                        FolderId = f.Id;
                        break;

                    }

                }


            }
            catch (Exception e)
            {

            }
            if(string.IsNullOrEmpty(FolderId))
            {
                return new List<Google.Apis.Drive.v3.Data.File>();
            }
            return GetFiles(search, FolderId, fileType );
        }
        /// <summary>
        /// Finds the gallery in App.ResourceVo whose name and id both match, and returns its
        /// account; it returns null when there is no such gallery.
        /// </summary>
        public static CloudAccountVo GetCloudAccountByGallery(string GalleryId,string GalleryName)
        {
            var gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == GalleryName && x.GalleryId ==GalleryId);
            if(gallery !=null)
            {
                return gallery.Cloud;
            }
            return null;
        }

        /// <summary>
        /// Builds one entry per distinct email and name pair across galleries that have an account,
        /// keeping the first of each group. Example: three galleries on the same account give one
        /// entry.
        /// </summary>
        public static List<XForms.Model.cloudAccount> GetCloudAccountList()
        {
            List<XForms.Model.cloudAccount> lstModel = new List<XForms.Model.cloudAccount>();
            ResourceVo rs = App.ResourceVo;
            bool hasAccount = false;
            foreach(var g in rs.Galleries)
            {
                if(g.Cloud !=null)
                {
                    hasAccount = true; break;
                }
            }
            if(!hasAccount)
            {
                return lstModel;
            }
            var lst= rs.Galleries.Where(x => x.Cloud !=null).Select( g => new XForms.Model.cloudAccount
            {
                accountEmail=g.Cloud.accountEmail,
                accountName=g.Cloud.accountName
            }).GroupBy(i =>new { i.accountEmail, i.accountName }).Select(group => group.First());
            if(lst ==null || lst.Count() <=0)
            { return lstModel; }
            return lst.ToList();
        }

        /// <summary>
        /// Exchanges an authorization code for tokens at the token endpoint. Unlike
        /// refreshAccessToken there is no catch, so network and parse errors reach the caller.
        /// </summary>
        public async Task<Token> GetAccessToken(string code)
        {
                StringContent content = new StringContent("code=" + code + "&client_id=" + ClientId +
                 "&client_secret=" + ClientSecret + "&redirect_uri=" + redirect_uri + "&grant_type=authorization_code");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                using HttpClient httpclient = new HttpClient();
                using HttpResponseMessage tokenResponse = await httpclient.PostAsync(Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/o/oauth2/token"), content);
                //HTTP POST
                var stringResponse = await tokenResponse.Content.ReadAsStringAsync();
                return await ExtractAccessToken(stringResponse);
        }
        public void UpdateAccount(CloudAccountVo cloudAccount)
        {
            // Publishes the account on MessagingCenter under "UpdateAccount" with this instance as
            // sender; subscribers must use the same sender type and message name to receive it.
            MessagingCenter.Send<CloudService, CloudAccountVo>(this, "UpdateAccount", cloudAccount);
        }
        /// <summary>
        /// Returns only the storage quota and user fields of the account's About resource.
        /// </summary>
        public About GetAccountInfo()
        {
            var request = service.About.Get();
            request.Fields = "storageQuota, user";
            return request.Execute();
        }
        public string CreateFile(string _name, string _description, string _parent, string filePath, DateTime LastModified)
        {
            // Reads the whole local file into memory first; an I/O error here propagates, because
            // the catch is inside the byte-array overload.
            return CreateFile(_name, _description, _parent, System.IO.File.ReadAllBytes(filePath), LastModified);
        }
        /// <summary>
        /// Always creates a new folder under the parent, with no name lookup and no catch, unlike
        /// the four-argument overload.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File CreateDirectory(string _name, string _description, string _parent)
        {
            return service.Files.Create(new Google.Apis.Drive.v3.Data.File { Name = _name, Description = _description, MimeType = "application/vnd.google-apps.folder", Parents = new List<string> { _parent } }).Execute();
        }
        public List<Google.Apis.Drive.v3.Data.File> GetFilesInRoot()
        {
            return GetFiles("", "root", FileType.ALL);
        }
        public Google.Apis.Drive.v3.Data.File Move(string fileId, string folderId)
        {
            // Reads the item's current parents so that all of them can be removed in the same
            // update that adds the target folder.
            var get = service.Files.Get(fileId);
            get.Fields = "parents";
            var request = service.Files.Update(new Google.Apis.Drive.v3.Data.File(), fileId);
            // A missing parents list joins to an empty removal list, so the item just gains the
            // new parent.
            request.RemoveParents = string.Join(",", get.Execute().Parents ?? new List<string>());
            request.AddParents = folderId;
            return request.Execute();
        }
        public Google.Apis.Drive.v3.Data.File Copy(string originFileId, string folderId)
        {
            // Copies the file into folderId; the copy's other metadata is left for Drive to fill
            // in.
            return service.Files.Copy(new Google.Apis.Drive.v3.Data.File { Parents = new List<string> { folderId } }, originFileId).Execute();
        }
        /// <summary>
        /// Moves the items one by one and returns false at the first failure; items already moved
        /// stay moved.
        /// </summary>
        public Boolean Move(List<FileVo> lst, string folderId)
        {
            try
            {
                foreach (var x in lst)
                    Move(x.Id, folderId);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        public Boolean Copy(List<FileVo> lst, string folderId)
        {
            try
            {
                foreach (var x in lst)
                {
                    // Drive copies no folders: make the folder under folderId and copy its children into it
                    if (x.isFolder)
                    {
                        // The folder's name is read again from Drive, so the copy gets the same
                        // name even when only the id is set on the entry.
                        string name = service.Files.Get(x.Id).Execute().Name;
                        Copy(GetFiles("", x.Id, FileType.ALL).Select(g => new FileVo { isFolder = g.MimeType == "application/vnd.google-apps.folder", Id = g.Id }).ToList(), CreateDirectory(name, name, folderId).Id);
                    }
                    else
                        Copy(x.Id, folderId);
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes every revision except the last one in the listed order. Example: four revisions
        /// leave only the fourth. A single revision gives Take(0) and deletes nothing; any error
        /// returns false.
        /// </summary>
        public Boolean ClearRevisions(string fileId)
        {
            try
            {
                var revisions = service.Revisions.List(fileId).Execute().Revisions;
                foreach (var r in revisions.Take(revisions.Count - 1))
                    service.Revisions.Delete(fileId, r.Id).Execute();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }



    }

/*
 * Plain records the app keeps in memory and writes to JSON: user and resource state, galleries
 * with their cloud accounts and files, and token and user-profile replies whose keys follow OAuth
 * 2.0 and OpenID naming. FileVo carries a local path, a cloud URL and raw thumbnail bytes, and its
 * computed properties turn these into what the image views bind to. Token and User map snake_case
 * JSON keys to properties through DataMember names, while the Table attributes let SQLite.Net
 * store the same types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xamarin.Forms;
using Newtonsoft.Json;
using SQLite;

namespace XForms
{
    [Table("UserVos")]
    public class UserVo
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
    }

    public class ResourceVo
    {
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public string UserPWD { get; set; }
        public bool RememberMe { get; set; }
        public DateTime LastUsed { get; set; }
        public int Credit { get; set; }
        public List<int> ScheduleJobId { get; set; }
        public List<GalleryVo> Galleries { get; set; }
        public List<FileVo> SelectedFiles { get; set; }
        public List<FileVo> SelectedCloudFiles { get; set; }
    }

    /// <summary>
    /// In-memory counterpart of the stored Gallery row, with the same columns. The cloud account
    /// and file lists are plain properties with no relationship attributes, so nothing here loads
    /// or saves them together.
    /// </summary>
    public class GalleryVo
    {
        [PrimaryKey]
        public string GalleryId { get; set; }
        public string FolderId { get; set; }
        public string Name { get; set; }

        public CloudAccountVo Cloud { get; set; }

        public List<FileVo> LocalFiles { get; set; }
        public List<FileVo> SelectedFiles { get; set; }

        public string Path { get; set; }
        public bool WifiConnection { get; set; }
        public bool CellularConnection { get; set; }
        public bool CloudSynByImmediately { get; set; }
        public TimeSpan CloudSynSchedule { get; set; }
        public bool Start { get; set; }
    }

    public class CloudAccountVo
    {
        public CloudAccountType accountType { get; set; }
        public string accountName { get; set; }
        public string accountEmail { get; set; }
        public string accountNote { get; set; }
        public string r_token { get; set; }
        public string a_token { get; set; }

        //Cloud Drive Info
        public double? CloudBytesTotal { get; set; }
        public double? CloudBytesUsed { get; set; }
        /// <summary>
        /// Holds further accounts of the same type, so accounts can nest to any depth.
        /// </summary>
        public List<CloudAccountVo> linkedCloud { get; set; }
    }

    public class LinkedCloudAccountVo
    {
        public string GalleryId { get; set; }
        public CloudAccountType accountType { get; set; }
        public string accountName { get; set; }
        public string accountEmail { get; set; }
        public string accountNote { get; set; }
        public string r_token { get; set; }
        public string a_token { get; set; }
    }

    public class FileVo
    {
        public int Index { get; set; }
        public string Id { get; set; }
        public string cId { get; set; }
        public bool isFolder { get; set; }
        public bool isGroup { get; set; }
        public bool IsExternalStorageRemovable { get; set; }
        public bool IsPathReadonly { get; set; }
        public string GId { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }

        public string Path { get; set; } //Local Filepath
        public string ImgUrl { get; set; } //Cloud Url

        public DateTime CreationTime { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LastUploaded { get; set; }
        public long Size { get; set; }

        public bool Copied { get; set; }
        public bool Cut { get; set; }

        public byte[] byteArray { get; set; }
        public byte[] thumbnail { get; set; }

        /// <summary>
        /// Excluded from JSON because it is a factory around thumbnail, not data. Each stream
        /// request wraps the current thumbnail in a fresh MemoryStream, so the image can be loaded
        /// again. A null thumbnail throws only when the stream is actually requested.
        /// </summary>
        [JsonIgnore]
        public ImageSource ThumbnailImageSource
        {
            get
            {
                return ImageSource.FromStream(() => new System.IO.MemoryStream(this.thumbnail));
            }

        }

        /// <summary>
        /// Typed as object so a binding gets either a file name string or an ImageSource. The two
        /// placeholder names win over a thumbnail: ImgUrl "File.png" returns "File.png" even when
        /// thumbnail bytes exist. Otherwise thumbnail bytes give an ImageSource, and with neither
        /// the ImgUrl itself is returned, which may be null. Excluded from JSON like
        /// ThumbnailImageSource, which it may return.
        /// </summary>
        [JsonIgnore]
        public object ImageSrc
        {
            get
            {
                if (this.ImgUrl == "Gallery.png")
                    return ("Gallery.png");
                else if (this.ImgUrl == "File.png")
                    return ("File.png");
                else if (this.thumbnail != null)
                    return this.ThumbnailImageSource;

                return ImgUrl;
            }
        }
    }

    public class ImageFile : FileVo
    {
        public ImageFile()
        {
        }
    }

    /// <summary>
    /// With DataContract, Newtonsoft.Json reads and writes only the DataMember properties, under
    /// the given JSON names; for example, access_token goes into AccessToken.
    /// </summary>
    [Table("Tokens"), DataContract]
    public class Token
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Declared as a string, so any arithmetic on the token lifetime needs the value parsed
        /// first.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public string ExpiresIn { get; set; }

        [DataMember(Name = "id_token")]
        public string IdToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }
    }

    [Table("Users"), DataContract]
    public class User
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "verified_email")]
        public bool VerifiedEmail { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "given_name")]
        public string GivenName { get; set; }

        [DataMember(Name = "family_name")]
        public string FamilyName { get; set; }

        [DataMember(Name = "link")]
        public string Link { get; set; }

        [DataMember(Name = "picture")]
        public string PictureUri { get; set; }

        [DataMember(Name = "gender")]
        public string Gender { get; set; }

        [DataMember(Name = "locale")]
        public string Locale { get; set; }
    }
}

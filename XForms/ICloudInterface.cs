/*
 * Declares the cloud drive operations the app relies on, using Drive v3 data types for accounts,
 * files and folders. Initial receives the CloudAccountVo account. The other members list, create,
 * copy, move and delete items, and clear file revisions.
 */
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Generic;

namespace XForms
{
    public interface ICloudInterface
    {
        void Initial(CloudAccountVo cv);
        About GetAccountInfo();
        string CreateFile(string _name, string _description, string _parent, string filePath, DateTime LastModified);
        Google.Apis.Drive.v3.Data.File Move(string fileId, string folderId);
        /// <summary>
        /// The list overloads of Move and Copy report only success as a Boolean. The single-item
        /// overloads return the resulting Drive file.
        /// </summary>
        Boolean Move(List<FileVo> lst, string folderId);
        Boolean Copy(List<FileVo> lst, string folderId);
        Google.Apis.Drive.v3.Data.File Copy(string originFileId, string folderId);
        Boolean ClearRevisions(string fileId);
        /// <summary>
        /// fileType limits the results to folders, files or both.
        /// </summary>
        List<Google.Apis.Drive.v3.Data.File> GetFiles(string search, string FolderId, FileType fileType);
        List<Google.Apis.Drive.v3.Data.File> GetFilesInRoot();
        Google.Apis.Drive.v3.Data.File CreateDirectory(string _name, string _description, string _parent);
        /// <summary>
        /// Returns the matching Drive folder, whereas IsDirectoryExists only answers yes or no.
        /// </summary>
        Google.Apis.Drive.v3.Data.File FindDirectory(string _name, string _description, string _parent);
        Boolean IsDirectoryExists(string _name, string _description, string _parent);
        void DeleteFiles(List<FileVo> lst);
    }
}

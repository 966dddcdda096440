/*
 * SQLite.Net tables for galleries, their cloud accounts and selected files, plus rows for tasks,
 * schedules, files and groups. SQLiteNetExtensions links them: a Gallery owns one CloudAccount and
 * many SelectedFile rows through their GalleryId foreign keys, and a CloudAccount owns many
 * LinkedCloudAccount rows through CloudId. The relationship properties are not columns. Only the
 * extension's WithChildren calls fill or write them, cascading from Gallery downward.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;
using Xamarin.Forms;
using System.IO;

namespace XForms
{
    [Table("Gallerys")]
    public class Gallery
    {
        [PrimaryKey]
        public string GalleryId { get; set; }
        public string FolderId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool WifiConnection { get; set; }
        public bool CellularConnection { get; set; }
        public bool CloudSynByImmediately { get; set; }
        public TimeSpan CloudSynSchedule { get; set; }
        public bool Start { get; set; }

        /// <summary>
        /// Cascade All means that reading, inserting or deleting a Gallery with children carries
        /// its CloudAccount too, and through that account's own cascade, its linked accounts as
        /// well.
        /// </summary>
        [OneToOne(CascadeOperations = CascadeOperation.All)]
        public CloudAccount Cloud { get; set; }

        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<SelectedFile> SelectedFiles { get; set; }
    }

    [Table("Tasks")]
    public class TaskProcess
    {
        [PrimaryKey]
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public TaskRunStatus TaskStatus { get; set; }
        public DateTime LastRunTime { get; set; }
    }


    /// <summary>
    /// One row per gallery, since GalleryId is the key; NextScheduleTime is kept as text rather
    /// than as a DateTime.
    /// </summary>
    [Table("GallerySchedules")]
    public class GallerySchedule
    {
        [PrimaryKey]
        public string GalleryId { get; set; }
        public string Name { get; set; }
        public string NextScheduleTime { get; set; }
    }

    [Table("SelectedFiles")]
    public class SelectedFile
    {
        /// <summary>
        /// The foreign key ties a row to its gallery, but Id alone is the primary key, so the same
        /// Id cannot be stored under two galleries at once.
        /// </summary>
        [ForeignKey(typeof(Gallery))]
        public string GalleryId { get; set; }
        [PrimaryKey]
        public string Id { get; set; }
        public string cId { get; set; }
        public string GId { get; set; }
        public int Index { get; set; }
        public bool isGroup { get; set; }
        public bool isFolder { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string Path { get; set; } //Local Filepath
        public string ImgUrl { get; set; } //Cloud Url
        public DateTime LastModified { get; set; }
        public DateTime LastUploaded { get; set; }

        /// <summary>
        /// Inverse side with no cascade option, so recursive operations on a file do not travel
        /// back up into the gallery.
        /// </summary>
        [ManyToOne]
        public Gallery Gallery { get; set; }
    }

    [Table("Filedb")]
    public class Filedb
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; } //GalleryId + ParentPath + Id
        public int year { get; set; }
        public int month { get; set; }
        public string ImageBase64 { get; set; } //Thumb
    }

    [Table("Groupdb")]
    public class Groupdb
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string Path { get; set; } //GalleryId + ParentPath + Id
        public int year { get; set; }
        public int month { get; set; }
        public string ImageBase64 { get; set; } //Thumb
    }

    [Table("CloudAccounts")]
    public class CloudAccount
    {
        /// <summary>
        /// Set to the owning gallery's key so the one-to-one link from Gallery can find this row;
        /// CloudId is the row's own key.
        /// </summary>
        [ForeignKey(typeof(Gallery))]
        public string GalleryId { get; set; }
        [PrimaryKey]
        public string CloudId { get; set; }
        public CloudAccountType accountType { get; set; }
        public string accountName { get; set; }
        public string accountEmail { get; set; }
        public string accountNote { get; set; }
        public string r_token { get; set; }
        public string a_token { get; set; }

        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<LinkedCloudAccount> linkedCloud { get; set; }
        [OneToOne]
        public Gallery Gallery { get; set; }
    }

    [Table("LinkedCloudAccounts")]
    public class LinkedCloudAccount
    {
        /// <summary>
        /// Points at the owning CloudAccount; the separate GalleryId column is plain data with no
        /// foreign key.
        /// </summary>
        [ForeignKey(typeof(CloudAccount))]
        public string CloudId { get; set; }
        [PrimaryKey]
        public string Id { get; set; }
        public string GalleryId { get; set; }
        public CloudAccountType accountType { get; set; }
        public string accountName { get; set; }
        public string accountEmail { get; set; }
        public string accountNote { get; set; }
        public string r_token { get; set; }
        public string a_token { get; set; }
        [ManyToOne]
        public CloudAccount CloudAccount { get; set; }
    }

    [Table("Resource")]
    public class Resource
    {
        public string Content { get; set; }
    }
}

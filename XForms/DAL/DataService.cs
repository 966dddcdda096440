/*
 * Stores and reads app data in a SQLite database whose connection comes from a platform-registered
 * IDatabaseConnection service. The data covers galleries with their selected files and cloud
 * accounts, per-file and per-month DCIM thumbnails, task status rows and gallery schedules. Each
 * method that queries the database opens a connection into the shared db field, works, and closes
 * it. On any exception it closes the connection again and returns null, false, a partial result or
 * nothing, so callers never see the error. SetUp or CleanUp creates the tables, and CreateThumbs
 * must fill file thumbnails before CreateGroupThumbs can merge them by month.
 */
namespace XForms.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using PCLStorage;

    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using SQLiteNetExtensions.Extensions;
    using SQLite;

    using XForms.Classes;

    public class DataService
    {
        /// <summary>
        /// Shared by all methods and replaced by every CreateConnection call; after a method
        /// finishes it still refers to the closed and disposed connection, so it is only meaningful
        /// between a CreateConnection and the matching CloseConnection.
        /// </summary>
        public SQLiteConnection db;  // database
        private static object collisionLock = new object();


        public DataService()
        {

        }

        ///* *** DATABASE CREATE/CLOSE CONNECTION *** *////
        private void CreateConnection()
        {
            // Asks the platform's registered IDatabaseConnection for a connection on each call
            // rather than caching one, which is why every method pairs this with CloseConnection.
            db = DependencyService.Get<IDatabaseConnection>().DbConnection();
        }
        private void CloseConnection()
        {
            // The null check only matters before the first connection is opened, because the field
            // is not cleared after closing.
            if (db != null)
            {
                db.Close();
                db.Dispose();
            }
        }


        ///* *** LOAD DATA FROM DATABASE *****////
        public ResourceVo GetResource()
        {
            // The galleries are read through ListAllGallery, which manages its own connection, so
            // nothing is opened here; the selected-file list always starts empty.
            ResourceVo rv = new ResourceVo();
            rv.Galleries = ListAllGallery();
            rv.SelectedFiles = new List<FileVo>();
            return rv;
        }

        /// <summary>
        /// Rebuilds the schema from scratch: all eight tables are dropped and recreated, so every
        /// stored gallery, thumbnail, task and account is lost. Unlike SetUp, it does not insert
        /// the SyncTask row afterwards, so GetTask("SyncTask") returns null until SetUp runs.
        /// </summary>
        public void CleanUp(){
            try {
                CreateConnection ();
                db.DropTable<Filedb> ();
                db.DropTable<Groupdb> ();
                db.DropTable<TaskProcess> ();
                db.DropTable<GallerySchedule> ();
                db.DropTable<Gallery> ();
                db.DropTable<SelectedFile> ();
                db.DropTable<CloudAccount> ();
                db.DropTable<LinkedCloudAccount> ();

                db.CreateTable<Filedb> ();
                db.CreateTable<Groupdb> ();
                db.CreateTable<TaskProcess> ();
                db.CreateTable<GallerySchedule> ();
                db.CreateTable<Gallery> ();
                db.CreateTable<SelectedFile> ();
                db.CreateTable<CloudAccount> ();
                db.CreateTable<LinkedCloudAccount> ();
                // These DeleteAll calls run against the tables that were just recreated.
                db.DeleteAll<SelectedFile> ();
                db.DeleteAll<Gallery> ();
                db.DeleteAll<CloudAccount> ();
                db.DeleteAll<Groupdb> ();
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        /// <summary>
        /// Same drop-and-recreate sequence as CleanUp, followed by seeding the one task row that
        /// GetTask and SetTaskStatus look up by the id "SyncTask".
        /// </summary>
        public void SetUp()
        {
            try {
                CreateConnection ();

                db.DropTable<Filedb> ();
                db.DropTable<Groupdb> ();
                db.DropTable<TaskProcess> ();
                db.DropTable<GallerySchedule> ();
                db.DropTable<Gallery> ();
                db.DropTable<SelectedFile> ();
                db.DropTable<CloudAccount> ();
                db.DropTable<LinkedCloudAccount> ();

                db.CreateTable<Filedb> ();
                db.CreateTable<Groupdb> ();
                db.CreateTable<TaskProcess> ();
                db.CreateTable<GallerySchedule> ();
                db.CreateTable<Gallery> ();
                db.CreateTable<SelectedFile> ();
                db.CreateTable<CloudAccount> ();
                db.CreateTable<LinkedCloudAccount> ();

                db.DeleteAll<SelectedFile> ();
                db.DeleteAll<Gallery> ();
                db.DeleteAll<CloudAccount> ();
                db.DeleteAll<Groupdb> ();

                TaskProcess tp = new TaskProcess ();
                tp.TaskId = "SyncTask";
                tp.TaskName = "SyncTask";
                // The seeded task starts at TaskRunStatus.None with no LastRunTime set;
                // SetTaskStatus later fills both.
                tp.TaskStatus = TaskRunStatus.None;
                db.Insert (tp);

                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
        }


        /// <summary>
        /// Returns the stored thumbnail for a file, where Id is the full file path used as the key
        /// by CreateThumbs. If no row matches, FirstOrDefault yields null, the property access
        /// throws, and the catch returns null; invalid Base64 also ends there.
        /// </summary>
        public byte[] GetThumb(string Id){
            byte[] data = null;
            try {
                CreateConnection();
                data  = System.Convert.FromBase64String(db.Table<Filedb>().Where(x => x.Id == Id).FirstOrDefault().ImageBase64);
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
            return data;
        }

        /// <summary>
        /// Same lookup as GetThumb but returns the stored Base64 text without decoding; a missing
        /// row likewise gives null through the exception path.
        /// </summary>
        public String GetThumbBase64(string Id){
            String imgData = null;
            try {
                CreateConnection();
                imgData  = db.Table<Filedb>().Where(x => x.Id == Id).FirstOrDefault().ImageBase64;
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
            return imgData;
        }

        /// <summary>
        /// Builds one combined image from the stored thumbnails of the given files. Files without a
        /// Filedb row are skipped, so an empty list or no matches passes an empty list to
        /// mergeMultiple.
        /// </summary>
        public byte[] GetGroupThumb(List<FileVo> ImagesFile){
            IFileInterface fInter = DependencyService.Get<IFileInterface> ();
            List<byte[]> data = new List<Byte[]> ();
            // CreateGroupThumbs calls this while it holds its own connection in db. This method
            // overwrites the field with a new connection and closes it, so the finally block
            // restores the caller's reference before returning. Without that, the caller's
            // InsertOrReplace would run on the connection closed here.
            SQLiteConnection outerConnection = db;
            try {
                CreateConnection();
                foreach (FileVo fvo in ImagesFile) {
                    Filedb fd = db.Table<Filedb> ().Where (x => x.Id == fvo.Id).FirstOrDefault ();
                    if (fd != null)
                        data.Add (System.Convert.FromBase64String (fd.ImageBase64));
                }
                CloseConnection();
                // The merge is done by the platform file service with the collected byte arrays
                // and the argument 12. An exception there also lands in the catch and yields null.
                return fInter.mergeMultiple (data, 12);
            } catch (Exception e) {
                CloseConnection();
                return null;
            } finally {
                db = outerConnection;
            }
        }

        /// <summary>
        /// Reads a monthly group thumbnail saved by CreateGroupThumbs, matched on directory path,
        /// year and month. For example, ("D", 2023, 5) finds the row whose Id is "D:2023_5". The
        /// connection is closed before decoding; a missing row throws on gdb.ImageBase64 and
        /// returns null.
        /// </summary>
        public byte[] GetGroupThumb(string path, int Year, int Month){

            try {
                CreateConnection();
                Groupdb gdb = db.Table<Groupdb> ().Where (x => x.Path == path && x.year==Year && x.month == Month).FirstOrDefault ();
                CloseConnection ();
                return  System.Convert.FromBase64String(gdb.ImageBase64);
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
        }

        /// <summary>
        /// Groups the DCIM file list by the year and month of LastModified and stores one merged
        /// thumbnail per group. It depends on CreateThumbs having stored per-file thumbnails, since
        /// GetGroupThumb reads them from Filedb.
        /// </summary>
        public void CreateGroupThumbs(){
            try {
                CreateConnection();
                IFileInterface fInter = DependencyService.Get<IFileInterface> ();
                List<FileVo> ImagesFile = fInter.GetDCIMFilesList ();
                string dcimPath = fInter.DirectoryDcim ();
                // Groups are sorted only by year, descending, so months within a year keep the
                // order in which GroupBy first met them. Files dated 2022-12, 2023-03 and 2023-05,
                // in that order, give 2023-03, 2023-05, then 2022-12.
                var groupedImages = ImagesFile.GroupBy (e => new {e.LastModified.Year , e.LastModified.Month}).OrderByDescending (g=>g.Key.Year);
                foreach (var monthGroup in groupedImages) {
                    int Year = monthGroup.Key.Year;
                    int Month = monthGroup.Key.Month;
                    // This call swaps and restores the db field itself, so the connection opened
                    // above is still in db for the insert below. A null result means the merge
                    // failed, and that month is skipped rather than stored.
                    byte[] data = GetGroupThumb (monthGroup.ToList ());
                    if (data == null)
                        continue;
                    // The Id joins path, year and month without zero padding. With directory "D",
                    // May 2023 becomes "D:2023_5", the same key GetGroupThumb(path, Year, Month)
                    // reproduces through its field match.
                    Groupdb gdb = new Groupdb () {
                        Id = dcimPath + ":" + Year + "_" + Month, Path = dcimPath, year = Year, month = Month,
                        ImageBase64 = System.Convert.ToBase64String (data),
                    };
                    // InsertOrReplace lets a rerun overwrite an existing row with the same key
                    // instead of failing on a duplicate.
                    db.InsertOrReplace (gdb);
                }
                CloseConnection();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        /// <summary>
        /// Creates and stores a thumbnail for every DCIM file, keyed by the file's full path. Each
        /// row is written as soon as it is made, so if one file fails the loop stops, earlier rows
        /// stay, and later files get no thumbnail.
        /// </summary>
        public void CreateThumbs(){
            try {
                CreateConnection ();
                IFileInterface fInter = DependencyService.Get<IFileInterface> ();
                string[] files = fInter.GetDCIMFiles ();
                // Every row gets the same Path, the DCIM directory plus "\\Camera", regardless of
                // which folder the individual file is in.
                string cameraPath = fInter.DirectoryDcim () + "\\Camera";
                foreach (string filePath in files) {
                    // Requested with the arguments 100 and 100. A null result makes ToBase64String
                    // throw, which ends the whole loop through the catch.
                    byte[] data = fInter.GetThumbnailBytes (filePath, 100, 100);               
                    Filedb fd = new Filedb {Id = filePath, Path = cameraPath, ImageBase64 = System.Convert.ToBase64String (data)};
                    db.InsertOrReplace (fd);
                }
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
        }


        /// <summary>
        /// Returns the task row with the given id, or null when there is none or the query fails;
        /// SetUp seeds "SyncTask" as the only row.
        /// </summary>
        public TaskProcess GetTask(string TaskId){
            try {
                CreateConnection ();
                TaskProcess tp = db.Table<TaskProcess>().Where(x=>x.TaskId == TaskId).FirstOrDefault();
                CloseConnection ();
                return tp;
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
        }
        /// <summary>
        /// Sets the status and stamps LastRunTime with local DateTime.Now, then writes the row
        /// back. An unknown TaskId leaves task null, so the assignment throws and null is returned
        /// without creating a row.
        /// </summary>
        public TaskProcess SetTaskStatus(string TaskId, TaskRunStatus status){
            try {
                CreateConnection ();
                TaskProcess task = db.Table<TaskProcess>().Where(x=>x.TaskId == TaskId).FirstOrDefault();
                task.TaskStatus = status;
                task.LastRunTime = DateTime.Now;
                db.Update (task);
                CloseConnection ();
                return task;
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
        }

        /// <summary>
        /// Upserts the schedule for a gallery: it inserts a row named after the GalleryId when none
        /// exists, otherwise updates NextScheduleTime. The time is stored in the form produced by
        /// Utils.DateTimeSQLite. The row is then read back, so the caller gets what the database
        /// holds.
        /// </summary>
        public GallerySchedule SetGallerySchedule(string GalleryId, DateTime datetime){
            try {
                CreateConnection ();
                var schedule = db.Table<GallerySchedule>().Where(x=>x.GalleryId == GalleryId).FirstOrDefault();
                if(schedule==null){
                    GallerySchedule gSchedule = new GallerySchedule() {
                        GalleryId = GalleryId,
                        Name = GalleryId,
                        NextScheduleTime = Utils.DateTimeSQLite(datetime)
                    };
                    db.Insert (gSchedule);
                }else{
                    schedule.NextScheduleTime = Utils.DateTimeSQLite(datetime);
                    db.Update (schedule);
                }
                GallerySchedule rtn = db.Table<GallerySchedule> ().Where (x => x.GalleryId == GalleryId).FirstOrDefault ();
                CloseConnection ();
                return rtn;
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
        }

        /// <summary>
        /// Returns null both when the gallery has no schedule and when the query fails, so callers
        /// cannot tell the two apart.
        /// </summary>
        public GallerySchedule GetGallerySchedule(string GalleryId){
            try {
                CreateConnection ();
                GallerySchedule rtn = db.Table<GallerySchedule> ().Where (x => x.GalleryId == GalleryId).FirstOrDefault ();
                CloseConnection ();
                return rtn;
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
        }


        //When a selected file is uploaded to the cloud, update the cloudId for the file in the db
        public void UpdateUploadedSelectedFolder_Gallery(GalleryVo gv, string Id, string Name, string CloudId){
            // Finds the gallery by GalleryId and Name, then the selected file by gallery, Id and
            // Name. It stores the given CloudId and the local upload time, then rewrites the
            // gallery's relationships. Nothing changes when either lookup fails.
            try{
                CreateConnection();
                Gallery gFromDB = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (gFromDB != null) {
                    db.GetChildren<Gallery> (gFromDB);
                    // GetAllWithChildren loads every SelectedFile row with its relations, and the
                    // Where then filters that list in memory.
                    SelectedFile sFile = db.GetAllWithChildren<SelectedFile> ().Where (x => x.GalleryId==gFromDB.GalleryId && x.Id == Id && x.Name == Name).FirstOrDefault ();
                    if (sFile != null) {
                        sFile.cId = CloudId;
                        sFile.LastUploaded = DateTime.Now;
                        db.Update (sFile);
                        db.UpdateWithChildren (gFromDB);
                        Gallery reloaded = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                        if (reloaded != null)
                            db.GetChildren<Gallery> (reloaded);
                    }
                }
                CloseConnection();
            } catch (Exception e) {
                CloseConnection();
            }
        }
        /// <summary>
        /// Same flow as UpdateUploadedSelectedFolder_Gallery, except the file Id, Name and cloud id
        /// all come from the FileVo.
        /// </summary>
        public void UpdateUploadedSelectedFile_Gallery(GalleryVo gv, FileVo f){
            try{
                CreateConnection();
                Gallery gFromDB = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (gFromDB != null) {
                    db.GetChildren<Gallery> (gFromDB);
                    SelectedFile sFile = db.GetAllWithChildren<SelectedFile> ().Where (x => x.GalleryId==gFromDB.GalleryId && x.Id == f.Id && x.Name == f.Name).FirstOrDefault ();
                    if (sFile != null) {
                        sFile.cId = f.cId;
                        sFile.LastUploaded = DateTime.Now;
                        db.Update (sFile);
                        db.UpdateWithChildren (gFromDB);
                        Gallery reloaded = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                        if (reloaded != null)
                            db.GetChildren<Gallery> (reloaded);
                    }
                }
                CloseConnection();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        //Add a selected file under the gallery
        public void AddSelectedFile_Gallery(GalleryVo gv, FileVo f){
            // Adds a file to a gallery's selection only if no row with the same Id already exists
            // for that GalleryId. The Name is not part of this check, so adding the same file
            // twice keeps one row. Unlike removal, Index is not compared here.
            try{
                CreateConnection();
                Gallery gFromDB = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (gFromDB != null) {
                    db.GetChildren<Gallery> (gFromDB);
                    // GetChildren can leave the collection null for a gallery without files, so it
                    // is created before Add.
                    if (gFromDB.SelectedFiles == null)
                        gFromDB.SelectedFiles = new List<SelectedFile> ();
                    if (db.Table<SelectedFile> ().Where (x => x.Id == f.Id && x.GalleryId == gv.GalleryId).FirstOrDefault () == null) {
                        SelectedFile fDb = new SelectedFile () {GalleryId=gFromDB.GalleryId, Id = f.Id, Index = f.Index, GId=f.GId, isGroup=f.isGroup, isFolder=f.isFolder, Name = f.Name, GroupName=f.GroupName, Path=f.Path, ImgUrl=f.ImgUrl};
                        gFromDB.SelectedFiles.Add (fDb);
                        // The child row is inserted before UpdateWithChildren so the relationship
                        // write has an existing SelectedFile to link to the gallery.
                        db.Insert (fDb);
                        db.UpdateWithChildren (gFromDB);
                    }
                    Gallery reloaded = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                    if (reloaded != null)
                        db.GetChildren<Gallery> (reloaded);
                }
                CloseConnection();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        /// <summary>
        /// Removal must match Id, Name and Index in addition to the gallery. A FileVo whose Index
        /// differs from the stored one removes nothing.
        /// </summary>
        public void RemoveSelectedFile_Gallery(GalleryVo gv, FileVo f){
            try{
                CreateConnection();
                Gallery gFromDB = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (gFromDB != null) {
                    db.GetChildren<Gallery> (gFromDB);
                    SelectedFile sFile = db.GetAllWithChildren<SelectedFile> ().Where (x => x.GalleryId==gFromDB.GalleryId && x.Id == f.Id && x.Name == f.Name && x.Index == f.Index).FirstOrDefault ();
                    if (sFile != null) {
                        // The row is deleted by db.Delete; the in-memory Remove only affects the
                        // list that UpdateWithChildren writes next.
                        gFromDB.SelectedFiles.Remove (sFile);
                        db.Delete (sFile);
                        db.UpdateWithChildren (gFromDB);
                        Gallery reloaded = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                        if (reloaded != null)
                            db.GetChildren<Gallery> (reloaded);
                    }
                }
                CloseConnection();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        /// <summary>
        /// Looks the gallery up by GalleryId alone, unlike most other methods, because Name is one
        /// of the fields being changed. If the lookup also required the new name, renaming would
        /// never find the row. Each field is copied only when it differs, which gives the same
        /// final values as copying them all. An unknown GalleryId updates nothing.
        /// </summary>
        public void UpdateGalleryInfo(GalleryVo gv, bool NewGallery){
            
            try {
                CreateConnection ();
                Gallery gallery = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId).FirstOrDefault ();
                if (gallery != null) {
                    if (gallery.Name != gv.Name) {
                        gallery.Name = gv.Name;
                    }
                    if (gallery.FolderId != gv.FolderId) {
                        gallery.FolderId = gv.FolderId;
                    }
                    if (gallery.Path != gv.Path) {
                        gallery.Path = gv.Path;
                    }
                    if (gallery.WifiConnection != gv.WifiConnection) {
                        gallery.WifiConnection = gv.WifiConnection;
                    }
                    if (gallery.CellularConnection != gv.CellularConnection) {
                        gallery.CellularConnection = gv.CellularConnection;
                    }
                    if (gallery.CloudSynByImmediately != gv.CloudSynByImmediately) {
                        gallery.CloudSynByImmediately = gv.CloudSynByImmediately;
                    }
                    if (gallery.CloudSynSchedule != gv.CloudSynSchedule) {
                        gallery.CloudSynSchedule = gv.CloudSynSchedule;
                    }
                    db.Update(gallery);
                }
                Gallery reloaded = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (reloaded != null)
                    db.GetChildren<Gallery> (reloaded);
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
        }


        /// <summary>
        /// Sets the gallery's Start flag and returns whether a gallery with that GalleryId and Name
        /// exists. An exception before that check leaves found false, so a missing gallery and a
        /// failed query both return false.
        /// </summary>
        public bool UpdateGalleryStatus(GalleryVo gv, bool Start){
            
            bool found = false;
            try {
                CreateConnection ();
                Gallery gFromDB = db.Table<Gallery>().Where(x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault();
                if (gFromDB != null) {
                    if (gFromDB.Start != Start) {
                        gFromDB.Start = Start;
                    }
                    db.Update (gFromDB);
                }
                Gallery reloaded = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (reloaded != null)
                    db.GetChildren<Gallery> (reloaded);
                found = gFromDB != null;
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
            return found;
        }


        /// <summary>
        /// Copies the FolderId and then either refreshes the gallery's existing cloud account from
        /// cv or creates and links a new one. A gallery not found by GalleryId and Name is left
        /// untouched.
        /// </summary>
        public void UpdateGalleryCloudAccount(GalleryVo gv, CloudAccountVo cv){
            try {
                CreateConnection ();
                Gallery gallery = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (gallery != null) {
                    // Loading children fills gallery.Cloud, which decides below between updating
                    // the existing account and creating one.
                    db.GetChildren<Gallery> (gallery);
                    if (gallery.FolderId != gv.FolderId)
                        gallery.FolderId = gv.FolderId;
                    db.Update (gallery);
                    if (gallery.Cloud != null) {
                        CloudAccount CA = gallery.Cloud;
                        if (CA.accountType != cv.accountType) {
                            CA.accountType = cv.accountType;
                        }
                        if (CA.accountName != cv.accountName) {
                            CA.accountName = cv.accountName;
                        }
                        if (CA.accountEmail != cv.accountEmail) {
                            CA.accountEmail = cv.accountEmail;
                        }
                        if (CA.r_token != cv.r_token) {
                            CA.r_token = cv.r_token;
                        }
                        if (CA.a_token != cv.a_token) {
                            CA.a_token = cv.a_token;
                        }
                        db.Update (CA);
                    } 
                    else{
                        // CloudId is the GalleryId followed by a non-negative random int. For
                        // example, gallery "g1" and draw 12345 give "g112345". The CloudAccount is
                        // inserted before UpdateWithChildren so the gallery can be linked to its
                        // row.
                        CloudAccount CA = new CloudAccount () {
                            GalleryId = gv.GalleryId,
                            CloudId = gv.GalleryId+ new Random().Next().ToString(),
                            accountType = cv.accountType,
                            accountName = cv.accountName,
                            accountEmail = cv.accountEmail,
                            r_token = cv.r_token,
                            a_token = cv.a_token
                        };
                        gallery.Cloud = CA;
                        db.Insert (CA);
                        db.UpdateWithChildren (gallery);
                    }
                    Gallery gFromDB = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault();
                    if (gFromDB != null) {
                        db.GetChildren<Gallery> (gFromDB);
                    }
                }
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        /// <summary>
        /// Creates the gallery with its selected files and optional cloud account, unless one with
        /// the same GalleryId and Name already exists. It then returns the stored gallery with
        /// children loaded, whether new or existing, or null on failure.
        /// </summary>
        public Gallery AddGallery(GalleryVo gv){
            try {
                CreateConnection ();
                Gallery existing = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (existing == null) {
                    Gallery gFromVo = new Gallery () {GalleryId=gv.GalleryId, Name = gv.Name, FolderId = gv.FolderId, Path = gv.Path};
                    // The gallery row is inserted first so each child can be linked to it. A null
                    // gv.SelectedFiles throws in the loop after this insert, so the gallery row
                    // stays while the method returns null.
                    db.Insert (gFromVo);
                    gFromVo.SelectedFiles = new List<SelectedFile>();
                    foreach (FileVo f in gv.SelectedFiles)
                    {
                        SelectedFile fDb = new SelectedFile () {
                            GalleryId=gFromVo.GalleryId, Id = f.Id, 
                            Index = f.Index, GId=f.GId, isGroup=f.isGroup, isFolder=f.isFolder, Name = f.Name, GroupName=f.GroupName, Path=f.Path, ImgUrl=f.ImgUrl };
                            gFromVo.SelectedFiles.Add (fDb);
                        db.Insert (fDb);
                        // Relationships are rewritten after each file, so each pass includes all
                        // files added so far.
                        db.UpdateWithChildren (gFromVo);
                    }
                    if (gv.Cloud != null) {
                        // The CloudId is built as in UpdateGalleryCloudAccount: the gallery id
                        // followed by a random non-negative int.
                        CloudAccount CA = new CloudAccount () {
                            GalleryId = gFromVo.GalleryId,
                            CloudId = gFromVo.GalleryId + new Random ().Next ().ToString (),
                            accountType = gv.Cloud.accountType,
                            accountName = gv.Cloud.accountName,
                            accountEmail = gv.Cloud.accountEmail,
                            r_token = gv.Cloud.r_token,
                            a_token = gv.Cloud.a_token };
                        gFromVo.Cloud = CA;
                        db.Insert (CA);
                        db.UpdateWithChildren (gFromVo);
                    }
                }
                // Read back in every case, so a call for an existing gallery returns the stored
                // version with its current children, not one built from gv.
                Gallery gFromDB = db.Table<Gallery> ().Where (x => x.GalleryId == gv.GalleryId && x.Name == gv.Name).FirstOrDefault ();
                if (gFromDB != null) {
                    db.GetChildren<Gallery> (gFromDB);
                }
                CloseConnection ();
                return gFromDB;
            } catch (Exception e) {
                CloseConnection();
                return null;
            }
        }

        /// <summary>
        /// Child rows are removed by GalleryId alone before the gallery itself. Any SelectedFile or
        /// CloudAccount rows carrying that GalleryId are deleted, even ones tied to a gallery with
        /// another name. Nothing is deleted when no gallery matches both id and name.
        /// </summary>
        public void DeleteGallery(string GalleryId, string GalleryName){  
            try {
                CreateConnection ();
                Gallery gallery = db.Table<Gallery> ().Where (x => x.GalleryId == GalleryId && x.Name == GalleryName).FirstOrDefault ();
                if (gallery != null) {
                    db.Table<SelectedFile> ().Delete (x => x.GalleryId == GalleryId);
                    db.Table<CloudAccount> ().Delete (x => x.GalleryId == GalleryId);
                    db.Delete (gallery);
                }
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
        }

        /// <summary>
        /// Converts every stored gallery, with its selected files and cloud account, into view
        /// objects. An empty table gives an empty list, never null. A failure partway returns the
        /// galleries converted before it, because gvList is returned after the catch.
        /// </summary>
        public List<GalleryVo> ListAllGallery()
        {  
            List<GalleryVo> gvList = new List<GalleryVo>();
            try {
                CreateConnection ();
                List<Gallery> Galleries = db.Table<Gallery>().ToList<Gallery>();
                foreach (Gallery gallery in Galleries)
                {
                    GalleryVo galleryVo = new GalleryVo() {
                        GalleryId=gallery.GalleryId,
                        Name=gallery.Name, 
                        FolderId=gallery.FolderId, 
                        Path=gallery.Path, 
                        WifiConnection = gallery.WifiConnection,
                        CellularConnection = gallery.CellularConnection,
                        CloudSynByImmediately = gallery.CloudSynByImmediately,
                        CloudSynSchedule = gallery.CloudSynSchedule,
                        Start=gallery.Start, 
                        SelectedFiles=new List<FileVo>()};
                    // Children are loaded only after the GalleryVo is built, since the loop below
                    // and the Cloud check need SelectedFiles and Cloud filled.
                    db.GetChildren<Gallery> (gallery);
                    foreach (SelectedFile f in gallery.SelectedFiles)
                    {
                        galleryVo.SelectedFiles.Add (new FileVo () {
                            Id = f.Id,
                            Index = f.Index,              
                            isFolder = f.isFolder,
                            isGroup = f.isGroup,
                            Name = f.Name,
                            GroupName = f.GroupName,
                            Path = f.Path,
                            ImgUrl = f.ImgUrl,
                            LastModified = f.LastModified,
                            LastUploaded = f.LastUploaded
                        });
                    }
                    // Without a stored account, galleryVo.Cloud keeps its default, which
                    // AddGallery treats as having no cloud account to create.
                    if (gallery.Cloud != null) {                        
                        galleryVo.Cloud = new CloudAccountVo () {
                            accountType = gallery.Cloud.accountType,
                            accountName = gallery.Cloud.accountName,
                            accountEmail = gallery.Cloud.accountEmail,
                            r_token = gallery.Cloud.r_token,
                            a_token = gallery.Cloud.a_token
                        };                        
                    }
                    gvList.Add (galleryVo);
                }
                CloseConnection ();
            } catch (Exception e) {
                CloseConnection();
            }
            return gvList;
        }


    }

}

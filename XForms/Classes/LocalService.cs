/*
 * Keeps app state in two stores: the ResourceVo object as JSON in the Xamarin.Forms
 * Application.Properties dictionary under the key ResourceVo, and an XML copy in
 * Resource/Resource.xml in PCLStorage local storage. The JSON getters and setters go through
 * Utils, and the Refresh methods clear a selection list before writing the object back.
 * GetResource deserializes the XML file with DTDs prohibited, Write creates that file from a
 * freshly built ResourceVo, and Read returns its raw text.
 */
using PCLStorage;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Xamarin.Forms;

namespace XForms.Classes
{
    public static class    LocalService
    {
       

        /// <summary>
        /// PCLStorage's platform file system; the XML readers resolve paths against its
        /// LocalStorage.
        /// </summary>
        public static IFileSystem CurrentFileSystem
        {
            get
            {
                return FileSystem.Current;
            }
        }
        public static void test()
        {
            Application.Current.Properties["IsLoggedIn"] = true;
        }
        /// <summary>
        /// Returns null when nothing has been stored yet under the ResourceVo key; otherwise it
        /// deserializes the stored JSON string.
        /// </summary>
        public static ResourceVo GetResourceVo()
        {
            if (Application.Current.Properties.ContainsKey("ResourceVo"))
            {
               return Utils.DeserializeFromJson<ResourceVo>( Application.Current.Properties["ResourceVo"].ToString());
            }
            else {return null; }
        }
        public static void SetResourceVo(ResourceVo rv)
        {
            Application.Current.Properties["ResourceVo"] = Utils.SerializeToJson(rv);
        }
        public static void SetResource()
        {
            // Persists the shared App.ResourceVo instance itself, so changes made to it elsewhere
            // are saved.
            Application.Current.Properties["ResourceVo"] = Utils.SerializeToJson(App.ResourceVo);
        }
        /// <summary>
        /// Empties the device selection before saving, so the cleared list is what gets persisted.
        /// </summary>
        public static void RefreshDeviceMgr(ResourceVo rv)
        {
            rv.SelectedFiles.Clear();
            SetResourceVo(rv);
        }
        public static void RefreshCloudMgr(ResourceVo rv)
        {
            rv.SelectedCloudFiles.Clear();
            SetResourceVo(rv);
        }
        public static void SelectFolderFile()
        {
            Application.Current.Properties["IsLoggedIn"] = true;
        }

       
        /// <summary>
        /// Returns null when the file is missing or cannot be read or parsed, because every
        /// exception is caught.
        /// </summary>
        public static async Task<ResourceVo> GetResource()
        {
            ResourceVo resource = null;
 
            string fileName = "Resource.xml";
            // Resolves to the same Resource folder and file that Write creates.
            string path = PortablePath.Combine(CurrentFileSystem.LocalStorage.Path +"/Resource/", fileName);
            try
            {
                var file = await CurrentFileSystem.GetFileFromPathAsync(path);
                if (file != null)
                {
                    var text = await file.ReadAllTextAsync();
                
                    XmlSerializer serializer = new XmlSerializer(typeof(ResourceVo));
                    using (StringReader reader = new StringReader(text))
                    using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    {
                        resource = (ResourceVo)serializer.Deserialize(xmlReader);
                    }
                }
            }
            catch(Exception e)
            { }
            return resource;

        }
        public static async Task Write()
        {
            ResourceVo rv = new ResourceVo();
            rv.UserEmail = "user@mail.example";
            rv.UserName = "aa";
            rv.RememberMe = true;

            string folderName = "Resource";
            string fileName = "Resource.xml";
            // document folder
            var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);

            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

            await file.WriteAllTextAsync(SerializeToXml(rv));

        }
        
       
      

        public static async Task<string> Read()
        {

            string fileName = "Resource.xml";
            string path = PortablePath.Combine(CurrentFileSystem.LocalStorage.Path +"/Resource/", fileName);
            var file = await CurrentFileSystem.GetFileFromPathAsync(path);
            if (file == null)
                return null;
            return await file.ReadAllTextAsync();

        }
  
        /// <summary>
        /// Serializes with the object's runtime type; the using block disposes the writer, which
        /// flushes the XML into the StringBuilder before ToString reads it.
        /// </summary>
        private static string SerializeToXml(Object obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            StringBuilder stringBuilder = new StringBuilder();

            using (XmlWriter writer = XmlWriter.Create(stringBuilder))
            {
                serializer.Serialize(writer, obj);
            }

            return stringBuilder.ToString();
        }
    }
}

/*
 * Plain data for one file or folder entry in a gallery, plus an Image type that holds only a URL.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Xamarin.Forms;

namespace XForms.Model
{
    public class FileOrFolderVo
    {
        public FileOrFolderVo() {

        }
        public string GalleryId { get; set; }
        public string GalleryName { get; set; }
        public int Index { get; set; }
        public Boolean Folder { get; set; }
        public Boolean Selected { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public List<String> PathList { get; set; }
        public string ImgUrl { get; set; }
        public string ThumbImgUrl { get; set; }

        public byte[] thumbnail { get; set; }
        /// <summary>
        /// Each read builds a new source whose factory wraps the thumbnail bytes. A null thumbnail
        /// throws only when the stream is opened, not when the property is read.
        /// </summary>
        public ImageSource ThumbnailImageSource
        {
            get
            {
                return ImageSource.FromStream(() => new MemoryStream(thumbnail));
            }
        }
    }
    public class Image
    {
        public Image()
        {
        }

        public string Url { get; set; }
    }


}

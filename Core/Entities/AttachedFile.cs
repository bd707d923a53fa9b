using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace DBoxMan.Core.Entities
{
    public class AttachedFile : MarkedEntity, ISelectedHolder
    {
        /// <summary>
        /// The types that the shell's print verb is known to print; the UI asks users to report
        /// the types they miss here.
        /// </summary>
        private static readonly string[] printableTypes =
            { "pdf", "txt", "rtf", "doc", "docx", "odt", "xls", "xlsx", "ods", "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff" };

        /// <summary>
        /// The dmFileDescr of the attachment.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The path of the stored file.
        /// </summary>
        public string FileName { get; set; }

        [JsonIgnore]
        public bool Selected { get; set; }

        [JsonIgnore]
        public string FileType
        {
            get { return Path.GetExtension(Name).TrimStart('.').ToLowerInvariant(); }
        }

        [JsonIgnore]
        public MemoryStream FileData
        {
            get { return new MemoryStream(File.ReadAllBytes(FileName)); }
        }

        [JsonIgnore]
        public bool IsPrintable
        {
            get { return printableTypes.Contains(FileType); }
        }
    }
}

/*
 * Describes a downloaded data message as kept in store.json: its .zfo path, attachments and the
 * tags given to it. Marked, Selected and FileData stay out of the JSON. Tags holds copies of
 * stored tags matched by ID. The two tag methods save the whole store right after changing the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace DBoxMan.Core.Entities
{
    public class Message : MarkedEntity, ISelectedHolder
    {
        public Guid ID { get; set; }

        /// <summary>
        /// The ISDS dmID of the message.
        /// </summary>
        public string MessageID { get; set; }
        public DataBox Sender { get; set; }
        public DataBox Recipient { get; set; }
        public string Annotation { get; set; }
        public DateTime AcceptanceDate { get; set; }

        /// <summary>
        /// The path of the stored .zfo.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The number of the download that stored the message.
        /// </summary>
        public int DownloadNo { get; set; }
        public List<AttachedFile> Files { get; set; } = new List<AttachedFile>();
        /// <summary>
        /// Observable, so a grid bound to it follows AddTagRelation and RemoveTagRelation.
        /// </summary>
        public ObservableCollection<Tag> Tags { get; set; } = new ObservableCollection<Tag>();

        [JsonIgnore]
        public bool Selected { get; set; }

        [JsonIgnore]
        public MemoryStream FileData
        {
            // Reads the whole file into a new stream on every access.
            get { return new MemoryStream(File.ReadAllBytes(FileName)); }
        }

        public void AddTagRelation(Tag tag)
        {
            Tags.Add(new Tag { ID = tag.ID, Name = tag.Name });
            DBoxCore.Save();
        }

        public void RemoveTagRelation(Tag tag)
        {
            // First throws when the message holds no tag with that ID.
            Tags.Remove(Tags.First(t => t.ID == tag.ID));
            DBoxCore.Save();
        }
    }
}

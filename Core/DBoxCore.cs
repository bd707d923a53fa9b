/*
 * Keeps the program's whole state (users, boxes, tags and messages) in one Store object that Init
 * loads from JSON and Save rewrites whole after each change. AddUser logs in to ISDS through
 * IsdsClient and records the owner's box. DownloadMessages lists received messages for every
 * stored user, downloads each new one as a signed .zfo and turns it into a Message with files on
 * disk through ReadZfo. The query methods filter the in-memory lists by last download number,
 * acceptance interval, box or tag. Printing, sending and export walk marked items through
 * ForEachMarked, which uses RunBusy to set IsBusy and pass failures to the IProgressUI. Init must
 * run before any member that reads store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using DBoxMan.Core.Entities;

namespace DBoxMan.Core
{
    /// <summary>
    /// The logic the pages call. The store is one JSON file in the data folder; each message keeps
    /// its .zfo and attachments in a folder of its own beside it. The long operations run on the
    /// caller's thread between their awaits, so they call the IProgressUI there.
    /// </summary>
    public static class DBoxCore
    {
        /// <summary>
        /// The root object written to store.json. System.Text.Json writes the boxes and tags held
        /// by users and messages as copies inside them, not as references into Boxes and Tags.
        /// After a reload, message.Sender and the entry in Boxes are separate objects, so every
        /// filter below compares by ID.
        /// </summary>
        private class Store
        {
            /// <summary>
            /// Set once, when the store is created; the trial is counted from it.
            /// </summary>
            public DateTime FirstStart { get; set; }
            /// <summary>
            /// Raised only when a download stores at least one message. A run that finds nothing
            /// new leaves it unchanged, so the "last downloaded" views still show the previous
            /// batch.
            /// </summary>
            public int LastDownloadNo { get; set; }
            public List<DBoxUser> Users { get; set; } = new List<DBoxUser>();
            public List<DataBox> Boxes { get; set; } = new List<DataBox>();
            public List<Tag> Tags { get; set; } = new List<Tag>();
            public List<Message> Messages { get; set; } = new List<Message>();
        }

        private const int TrialDays = 30;
        private static readonly XNamespace ns = IsdsClient.Ns;
        /// <summary>
        /// Stays null until Init runs.
        /// </summary>
        private static Store store;

        /// <summary>
        /// Prints the .zfo of a message; set by the UI.
        /// </summary>
        public static Action<Message> PrintMessage;

        /// <summary>
        /// Set and cleared by RunBusy around each long operation.
        /// </summary>
        public static bool IsBusy { get; private set; }

        internal static string DataDir
        {
            // CreateDirectory returns the folder when it already exists, so every read of DataDir
            // also makes sure the folder is there.
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBoxMan")).FullName; }
        }

        private static string StorePath
        {
            get { return Path.Combine(DataDir, "store.json"); }
        }

        /// <summary>
        /// Opens the store, creating it with the date of the first start.
        /// </summary>
        public static void Init()
        {
            // A missing file means this is the first start. FirstStart is taken now and written at
            // once, so the trial start survives a restart.
            if (File.Exists(StorePath))
                store = JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath));
            else
            {
                store = new Store { FirstStart = DateTime.Now };
                Save();
            }
        }

        internal static void Save()
        {
            // Writes every list each time, so the cost grows with the store; callers save after
            // each single change.
            File.WriteAllText(StorePath, JsonSerializer.Serialize(store));
        }

        public static DateTime RegExpirationDate
        {
            // For example, a FirstStart of day 0 at 10:00 gives an expiration of day 30 at 10:00.
            get { return store.FirstStart.AddDays(TrialDays); }
        }

        public static RegStates RegState
        {
            // Gives Trial up to and including the expiration instant and Expired after it;
            // Authorized never comes from here.
            get { return DateTime.Now <= RegExpirationDate ? RegStates.Trial : RegStates.Expired; }
        }

        public static int UpdateNo
        {
            get { return typeof(DBoxCore).Assembly.GetName().Version.Build; }
        }

        public static ObservableCollection<DBoxUser> GetDBoxUsers()
        {
            // A new collection over the stored users, so adding to it does not change the store.
            return new ObservableCollection<DBoxUser>(store.Users);
        }

        /// <summary>
        /// Logs in to ISDS and stores the user with the box it owns.
        /// </summary>
        public static DBoxUser AddUser(string login, string password)
        {
            // The page waits on the UI thread, so the calls run on the pool, where their awaits do not
            // need that thread.
            var client = new IsdsClient(login, password);
            // GetResult rethrows the call's own exception, not an AggregateException, so a login
            // failure reaches the page with IsdsClient's message and nothing is stored.
            Func<string, XElement> call = operation => Task.Run(() => client.Call("DsManage", operation)).GetAwaiter().GetResult();
            var owner = call("GetOwnerInfoFromLogin").Element(ns + "dbOwnerInfo");
            var userInfo = call("GetUserInfoFromLogin").Element(ns + "dbUserInfo");

            // A firm's box is named by firmName; a person's box falls back to the owner's first
            // and last name.
            var firmName = (string)owner.Element(ns + "firmName");
            if (string.IsNullOrEmpty(firmName))
                firmName = PersonName(owner);
            // Flag 0 adds the box without the sender or recipient flag, so GetDBoxes does not show
            // it until a message names it.
            var user = new DBoxUser
            {
                DBox = GetBox((string)owner.Element(ns + "dbID"), firmName, 0),
                FullName = PersonName(userInfo),
                Login = login,
                Password = password
            };
            // Adding the same login again stores a second user. DownloadMessages then lists its
            // messages twice, but the known set keeps each dmID once.
            store.Users.Add(user);
            Save();
            return user;
        }

        private static string PersonName(XElement element)
        {
            // A missing part casts to null and formats as empty, and Trim drops the space left
            // over. A last name alone therefore comes without a leading space, and neither part
            // gives an empty string.
            return string.Format("{0} {1}", (string)element.Element(ns + "pnFirstName"), (string)element.Element(ns + "pnLastName")).Trim();
        }

        /// <summary>
        /// Finds or adds the stored box and gives it the flag.
        /// </summary>
        private static DataBox GetBox(string id, string name, DataBox.Flag flag)
        {
            // Boxes match by ID only; the name from the first sighting is kept and later names are
            // ignored.
            var box = store.Boxes.FirstOrDefault(b => b.ID == id);
            if (box == null)
            {
                box = new DataBox { ID = id, Name = name };
                store.Boxes.Add(box);
            }
            // Flags add up: a box seen first as sender (2) and later as recipient (1) ends with 3.
            box.Flags |= flag;
            return box;
        }

        public static ObservableCollection<Tag> GetTags(bool onlyUsed)
        {
            // With onlyUsed, a tag counts as used when any message holds a copy with its ID; this
            // scans all messages for each tag.
            return new ObservableCollection<Tag>(store.Tags.Where(t => !onlyUsed || store.Messages.Any(m => m.Tags.Any(mt => mt.ID == t.ID))));
        }

        public static Tag AddTag(string name)
        {
            // The new ID is one above the highest. DefaultIfEmpty gives 0 when there are no tags,
            // so the first tag gets 1. Names may repeat; only the ID tells tags apart.
            var tag = new Tag { ID = store.Tags.Select(t => t.ID).DefaultIfEmpty().Max() + 1, Name = name };
            store.Tags.Add(tag);
            Save();
            return tag;
        }

        public static IEnumerable<DataBox> GetDBoxes(DataBox.Flag flag)
        {
            // ToList takes a snapshot. Passing Recipient | Sender returns boxes with either flag.
            return store.Boxes.Where(b => (b.Flags & flag) != 0).ToList();
        }

        /// <summary>
        /// New, unmarked tags for those the message does not have yet.
        /// </summary>
        public static IList<Tag> GetMessageAllowedTags(Guid messageID)
        {
            // First throws when no message has that ID.
            var message = store.Messages.First(m => m.ID == messageID);
            // Copies are returned so that marking one in a picker leaves the stored tag unmarked.
            return store.Tags.Where(t => !message.Tags.Any(mt => mt.ID == t.ID)).Select(t => new Tag { ID = t.ID, Name = t.Name }).ToList();
        }

        private static ObservableCollection<Message> GetMessagesLastlyDownloaded(Func<Message, bool> filter)
        {
            // Restricts every "last downloaded" query to messages carrying the current
            // LastDownloadNo.
            return new ObservableCollection<Message>(store.Messages.Where(m => m.DownloadNo == store.LastDownloadNo && filter(m)));
        }

        public static ObservableCollection<Message> GetMessagesLastlyDownloaded()
        {
            return GetMessagesLastlyDownloaded(m => true);
        }

        public static ObservableCollection<Message> GetMessagesLastlyDownloadedByRecipient(DataBox box)
        {
            return GetMessagesLastlyDownloaded(m => m.Recipient.ID == box.ID);
        }

        public static ObservableCollection<Message> GetMessagesLastlyDownloadedBySender(DataBox box)
        {
            return GetMessagesLastlyDownloaded(m => m.Sender.ID == box.ID);
        }

        public static ObservableCollection<Message> GetMessagesLastlyDownloadedByTag(Tag tag)
        {
            return GetMessagesLastlyDownloaded(m => m.Tags.Any(t => t.ID == tag.ID));
        }

        /// <summary>
        /// The messages accepted from <paramref name="from"/> (inclusive) to <paramref name="till"/> (exclusive).
        /// </summary>
        private static ObservableCollection<Message> GetMessagesInInterval(DateTime from, DateTime till, Func<Message, bool> filter)
        {
            // From day 1 00:00 till day 2 00:00 gives the messages accepted during day 1 only, so
            // back-to-back intervals never share a message.
            return new ObservableCollection<Message>(store.Messages.Where(m => m.AcceptanceDate >= from && m.AcceptanceDate < till && filter(m)));
        }

        public static ObservableCollection<Message> GetMessagesInInterval(DateTime from, DateTime till)
        {
            return GetMessagesInInterval(from, till, m => true);
        }

        public static ObservableCollection<Message> GetMessagesInIntervalByRecipient(DataBox box, DateTime from, DateTime till)
        {
            return GetMessagesInInterval(from, till, m => m.Recipient.ID == box.ID);
        }

        public static ObservableCollection<Message> GetMessagesInIntervalBySender(DataBox box, DateTime from, DateTime till)
        {
            return GetMessagesInInterval(from, till, m => m.Sender.ID == box.ID);
        }

        public static ObservableCollection<Message> GetMessagesInIntervalByTag(Tag tag, DateTime from, DateTime till)
        {
            return GetMessagesInInterval(from, till, m => m.Tags.Any(t => t.ID == tag.ID));
        }

        /// <summary>
        /// Keeps IsBusy while the work runs and hands its exception to the UI.
        /// </summary>
        private static async Task RunBusy(IProgressUI ui, Func<Task> work)
        {
            // The exception is caught and given to ui.Failed, so the returned task completes
            // normally and awaiting callers never see it.
            IsBusy = true;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                ui.Failed(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Lists the messages of the last 90 days received by every user's box and stores those not
        /// stored yet under the next download number.
        /// </summary>
        public static Task DownloadMessages(IProgressUI ui)
        {
            return RunBusy(ui, async () =>
            {
                ui.ProgressIndeterminate = true;
                // Seeded with the stored dmIDs. HashSet.Add returns false for an ID already
                // present, so each new message is taken once even when two users see it.
                var known = new HashSet<string>(store.Messages.Select(m => m.MessageID));
                var records = new List<(IsdsClient Client, XElement Record)>();
                foreach (var user in store.Users)
                {
                    var client = new IsdsClient(user.Login, user.Password);
                    // Asks for at most the first 1000 records of the 90-day window in a single
                    // call.
                    var list = await client.Call("dx", "GetListOfReceivedMessages",
                        new XElement(ns + "dmFromTime", DateTime.Now.AddDays(-90)),
                        new XElement(ns + "dmToTime", DateTime.Now),
                        new XElement(ns + "dmStatusFilter", -1),
                        new XElement(ns + "dmOffset", 1),
                        new XElement(ns + "dmLimit", 1000));
                    // The Where runs lazily inside AddRange, which is when it adds IDs to known.
                    // Each record keeps the client of the user that listed it, so its download
                    // uses that user's login.
                    records.AddRange(list.Descendants(ns + "dmRecord").Where(r => known.Add((string)r.Element(ns + "dmID")))
                        .Select(r => (client, r)));
                }

                ui.ProgressIndeterminate = false;
                ui.ProgressMax = records.Count;
                // All messages of this run share one number; if the last was 4, this run is 5.
                var downloadNo = store.LastDownloadNo + 1;
                for (var i = 0; i < records.Count; i++)
                {
                    // An abort stops between messages; those already stored keep this download
                    // number.
                    if (ui.CheckAborted())
                        return;
                    ui.ProgressPos = i;
                    ui.ProgressInfo = (string)records[i].Record.Element(ns + "dmAnnotation");

                    var response = await records[i].Client.Call("dz", "SignedMessageDownload", records[i].Record.Element(ns + "dmID"));
                    // dmSignature carries the whole .zfo in base64.
                    var message = ReadZfo(Convert.FromBase64String((string)response.Element(ns + "dmSignature")));
                    message.DownloadNo = downloadNo;
                    store.Messages.Add(message);
                    // Set and saved after each message, so a failure partway through keeps
                    // everything stored before it.
                    store.LastDownloadNo = downloadNo;
                    Save();
                }
                ui.ProgressPos = records.Count;
            });
        }

        /// <summary>
        /// Keeps the .zfo and its attachments as files and fills the message from its XML, the
        /// content of the CMS signature.
        /// </summary>
        private static Message ReadZfo(byte[] zfo)
        {
            // Decode parses the CMS structure without checking the signature; its content is the
            // message XML.
            var cms = new SignedCms();
            cms.Decode(zfo);
            var xml = XElement.Parse(System.Text.Encoding.UTF8.GetString(cms.ContentInfo.Content));
            // Single throws unless the XML has exactly one dmDm.
            var dm = xml.Descendants(ns + "dmDm").Single();

            // Sender and recipient boxes are found or added with their flag; AcceptanceDate is
            // read as local time.
            var message = new Message
            {
                ID = Guid.NewGuid(),
                MessageID = (string)dm.Element(ns + "dmID"),
                Sender = GetBox((string)dm.Element(ns + "dbIDSender"), (string)dm.Element(ns + "dmSender"), DataBox.Flag.Sender),
                Recipient = GetBox((string)dm.Element(ns + "dbIDRecipient"), (string)dm.Element(ns + "dmRecipient"), DataBox.Flag.Recipient),
                Annotation = (string)dm.Element(ns + "dmAnnotation"),
                AcceptanceDate = XmlConvert.ToDateTime((string)xml.Descendants(ns + "dmAcceptanceTime").Single(), XmlDateTimeSerializationMode.Local)
            };

            // One folder per dmID under messages; downloading the same message again overwrites
            // its files.
            var dir = Directory.CreateDirectory(Path.Combine(DataDir, "messages", message.MessageID)).FullName;
            message.FileName = Path.Combine(dir, message.MessageID + ".zfo");
            File.WriteAllBytes(message.FileName, zfo);
            foreach (var file in dm.Descendants(ns + "dmFile"))
            {
                var attached = new AttachedFile { Name = (string)file.Attribute("dmFileDescr") };
                // GetFileName keeps only the last part of dmFileDescr, dropping any folder parts.
                // Two attachments with the same name write the same file, and the last one written
                // wins.
                attached.FileName = Path.Combine(dir, Path.GetFileName(attached.Name));
                File.WriteAllBytes(attached.FileName, Convert.FromBase64String((string)file.Element(ns + "dmEncodedContent")));
                message.Files.Add(attached);
            }
            return message;
        }

        /// <summary>
        /// Runs the action for the .zfo of each marked message and each marked attachment, in the
        /// order given; the attachment is null for the .zfo.
        /// </summary>
        private static Task ForEachMarked(IProgressUI ui, List<Message> messages, Func<Message, AttachedFile, Task> action)
        {
            return RunBusy(ui, async () =>
            {
                // A message's .zfo comes before its marked attachments. A marked attachment is
                // taken even when its message is not marked.
                var items = new List<(Message Message, AttachedFile File)>();
                foreach (var m in messages)
                {
                    if (m.Marked)
                        items.Add((m, null));
                    items.AddRange(m.Files.Where(f => f.Marked).Select(f => (m, f)));
                }
                ui.ProgressIndeterminate = false;
                ui.ProgressMax = items.Count;
                for (var i = 0; i < items.Count; i++)
                {
                    if (ui.CheckAborted())
                        return;
                    ui.ProgressPos = i;
                    // Shows the dmID for a .zfo and the attachment's name otherwise.
                    ui.ProgressInfo = items[i].File == null ? items[i].Message.MessageID : items[i].File.Name;
                    await action(items[i].Message, items[i].File);
                }
                ui.ProgressPos = items.Count;
            });
        }

        public static Task PrintMessages(IProgressUI ui, List<Message> messages)
        {
            return ForEachMarked(ui, messages, (m, f) =>
            {
                if (f == null)
                {
                    // PrintMessage must be set by the UI before a .zfo is printed.
                    PrintMessage(m);
                    return Task.CompletedTask;
                }
                // Hands the attachment to the shell's print verb on a pool thread. The task ends
                // when the process starts, not when printing ends.
                return Task.Run(() => Process.Start(new ProcessStartInfo(f.FileName) { Verb = "print", UseShellExecute = true }));
            });
        }

        /// <summary>
        /// Copies the file into a folder named by the message's ID under the directory.
        /// </summary>
        private static Task<string> CopyFile(Message message, AttachedFile file, string dirName)
        {
            return Task.Run(() =>
            {
                var source = file == null ? message.FileName : file.FileName;
                // Keeps the stored file name, so a message's .zfo and its attachments land
                // together in dirName\dmID; an existing file there is overwritten.
                var target = Path.Combine(Directory.CreateDirectory(Path.Combine(dirName, message.MessageID)).FullName, Path.GetFileName(source));
                File.Copy(source, target, true);
                return target;
            });
        }

        /// <summary>
        /// Copies the files into a new temp folder DBoxMan_*, which the UI deletes on close, and
        /// returns their paths.
        /// </summary>
        public static async Task<List<string>> PrepareToSend(IProgressUI ui, List<Message> messages)
        {
            // A new GUID on every call gives each send a folder of its own.
            var dirName = Path.Combine(Path.GetTempPath(), "DBoxMan_" + Guid.NewGuid().ToString());
            var files = new List<string>();
            // ForEachMarked awaits each action before starting the next, so files is never added
            // to concurrently. After an abort or failure it holds the paths copied so far.
            await ForEachMarked(ui, messages, async (m, f) => files.Add(await CopyFile(m, f, dirName)));
            return files;
        }

        public static Task ExportMessages(IProgressUI ui, List<Message> messages, string dirName)
        {
            return ForEachMarked(ui, messages, (m, f) => CopyFile(m, f, dirName));
        }
    }
}

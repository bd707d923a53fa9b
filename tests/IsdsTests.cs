using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DBoxMan.Core;
using DBoxMan.Core.Entities;
using Xunit;

namespace DBoxMan.Tests
{
    public class IsdsTests
    {
        [Fact]
        public void AddUserGivesTheOwnersBoxAndTheUsersName()
        {
            using (var environment = new TestEnvironment())
            {
                environment.StartIsds();

                var user = DBoxCore.AddUser("u1", "p1");

                // The expected values are the rcpt1 box and the user entry for login u1 in
                // TestEnvironment.IsdsData.
                Assert.Equal("rcpt1", user.DBox.ID);
                Assert.Equal("Firma A", user.DBox.Name);
                Assert.Equal("Jana Malá", user.FullName);
                Assert.Equal("Jana Malá", DBoxCore.GetDBoxUsers().Single().FullName);

                // A wrong password for a login that is already known must throw, and the assertion
                // that follows shows the failed call neither adds nor replaces a user.
                var error = Assert.ThrowsAny<Exception>(() => DBoxCore.AddUser("u1", "wrong"));
                Assert.Contains("heslo", error.Message);
                Assert.Single(DBoxCore.GetDBoxUsers());
            }
        }

        [Fact]
        public async Task DownloadStoresEachMessageOnceWithItsAttachments()
        {
            using (var environment = new TestEnvironment())
            {
                var messages = await environment.Download();

                Assert.Equal(new[] { "501", "502" }, messages.Select(m => m.MessageID));
                // The sender and recipient names come from the send1 and rcpt1 boxes, and the
                // annotation comes from message 501.
                Assert.Equal(new[] { "Úřad 1", "Firma A", "První" }, new[] { messages[0].Sender.Name, messages[0].Recipient.Name, messages[0].Annotation });
                Assert.Equal(new[] { "a.pdf", "b.xyz" }, messages[0].Files.Select(f => f.Name));
                Assert.Equal(new[] { "pdf", "xyz" }, messages[0].Files.Select(f => f.FileType));
                // Only the pdf attachment is expected to be printable; the xyz one is not.
                Assert.Equal(new[] { true, false }, messages[0].Files.Select(f => f.IsPrintable));
                foreach (var file in messages.SelectMany(m => m.Files))
                    Assert.Equal(environment.Files[file.Name], file.FileData.ToArray());
                // Downloading also records each message's boxes, split by whether they appear as
                // recipient or sender.
                Assert.Equal(new[] { "rcpt1", "rcpt2" }, DBoxCore.GetDBoxes(DataBox.Flag.Recipient).Select(b => b.ID));
                Assert.Equal(new[] { "send1", "send2" }, DBoxCore.GetDBoxes(DataBox.Flag.Sender).Select(b => b.ID));

                // A second download of the same messages must succeed. After Init reloads the
                // store there are still two messages, so nothing was stored twice. The
                // latest-download list also still holds both, so a download that adds nothing
                // leaves the previous set in place.
                var ui = new ProgressUI();
                await DBoxCore.DownloadMessages(ui);
                Assert.Null(ui.Error);
                DBoxCore.Init();
                Assert.Equal(2, DBoxCore.GetMessagesInInterval(DateTime.MinValue, DateTime.MaxValue).Count);
                Assert.Equal(2, DBoxCore.GetMessagesLastlyDownloaded().Count);
            }
        }

        [Fact]
        public async Task AbortedOrFailedDownloadStoresNothing()
        {
            using (var environment = new TestEnvironment())
            {
                environment.StartIsds();
                DBoxCore.AddUser("u1", "p1");

                // ProgressUI(0) aborts at the very first CheckAborted. An abort is not reported as
                // an error, and nothing is stored.
                var ui = new ProgressUI(0);
                await DBoxCore.DownloadMessages(ui);
                Assert.Null(ui.Error);
                Assert.Empty(DBoxCore.GetMessagesInInterval(DateTime.MinValue, DateTime.MaxValue));

                environment.Dispose();
                ui = new ProgressUI();
                await DBoxCore.DownloadMessages(ui);
                Assert.IsType<HttpRequestException>(ui.Error);
                Assert.False(DBoxCore.IsBusy);
                Assert.Empty(DBoxCore.GetMessagesInInterval(DateTime.MinValue, DateTime.MaxValue));
            }
        }

        [Fact]
        public async Task ListsTakeTheLatestDownloadTheIntervalTheBoxesAndTheTags()
        {
            using (var environment = new TestEnvironment())
            {
                environment.StartIsds();
                // Three downloads in turn: u1 alone gets 501, adding u2 then brings 502, and the
                // third finds nothing new.
                DBoxCore.AddUser("u1", "p1");
                await DBoxCore.DownloadMessages(new ProgressUI());
                DBoxCore.AddUser("u2", "p2");
                await DBoxCore.DownloadMessages(new ProgressUI());
                await DBoxCore.DownloadMessages(new ProgressUI());

                // The first user's login accepted the first message before the second user's login
                // accepted the other.
                var first = DBoxCore.GetMessagesInInterval(DateTime.MinValue, DateTime.MaxValue).Single(m => m.MessageID == "501");
                // Even after the empty third download, the latest-download list still holds only
                // 502.
                var second = DBoxCore.GetMessagesLastlyDownloaded().Single();
                Assert.Equal("502", second.MessageID);
                // The interval includes its start and excludes its end. From first's to second's
                // acceptance date gives only 501, while starting at second's date gives 502.
                Assert.Equal(new[] { first }, DBoxCore.GetMessagesInInterval(first.AcceptanceDate, second.AcceptanceDate));
                Assert.Equal(new[] { second }, DBoxCore.GetMessagesInInterval(second.AcceptanceDate, DateTime.MaxValue));

                Assert.Equal(new[] { second }, DBoxCore.GetMessagesInIntervalByRecipient(second.Recipient, DateTime.MinValue, DateTime.MaxValue));
                Assert.Equal(new[] { first }, DBoxCore.GetMessagesInIntervalBySender(first.Sender, DateTime.MinValue, DateTime.MaxValue));
                // 501 came in an earlier download, so its sender has nothing in the latest
                // download.
                Assert.Empty(DBoxCore.GetMessagesLastlyDownloadedBySender(first.Sender));
                Assert.Equal(new[] { second }, DBoxCore.GetMessagesLastlyDownloadedByRecipient(second.Recipient));

                var tag = DBoxCore.AddTag("Stavba");
                DBoxCore.AddTag("Daně");
                // Allowed tags are the ones a message does not carry yet, in the order they were
                // added, and none of them come back marked.
                var allowed = DBoxCore.GetMessageAllowedTags(second.ID);
                Assert.Equal(new[] { "Stavba", "Daně" }, allowed.Select(t => t.Name));
                Assert.DoesNotContain(allowed, t => t.Marked);
                // Giving a tag to a message takes it out of that message's allowed tags and makes
                // it count as used in GetTags(true).
                second.AddTagRelation(allowed.First());

                Assert.Equal(new[] { second }, DBoxCore.GetMessagesInIntervalByTag(tag, DateTime.MinValue, DateTime.MaxValue));
                Assert.Equal(new[] { second }, DBoxCore.GetMessagesLastlyDownloadedByTag(tag));
                Assert.Equal(new[] { "Daně" }, DBoxCore.GetMessageAllowedTags(second.ID).Select(t => t.Name));
                Assert.Equal(new[] { "Stavba" }, DBoxCore.GetTags(true).Select(t => t.Name));

                // After Init the tag relation is still there, so it was stored. It is removed
                // through the reloaded message object, after which no tag is in use and both are
                // allowed again.
                DBoxCore.Init();
                Assert.Equal(new[] { "Stavba" }, DBoxCore.GetTags(true).Select(t => t.Name));
                DBoxCore.GetMessagesLastlyDownloaded().Single().RemoveTagRelation(tag);
                Assert.Empty(DBoxCore.GetTags(true));
                Assert.Equal(2, DBoxCore.GetMessageAllowedTags(second.ID).Count);
            }
        }
    }
}

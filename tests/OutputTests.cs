using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DBoxMan.Core;
using DBoxMan.Core.Entities;
using Xunit;

namespace DBoxMan.Tests
{
    public class OutputTests
    {
        [Fact]
        public async Task ExportWritesTheMarkedMessagesAndAttachments()
        {
            using (var environment = new TestEnvironment())
            {
                var messages = await environment.Download();
                // Message 501 is marked as a whole and only attachment c.txt of message 502 is
                // marked. This gives two items, which is why ProgressMax is expected to be 2.
                messages[0].Marked = true;
                messages[1].Files[0].Marked = true;
                var dirName = Path.Combine(environment.Home, "export");

                var ui = new ProgressUI();
                await DBoxCore.ExportMessages(ui, messages, dirName);

                Assert.Null(ui.Error);
                Assert.Equal(2, ui.ProgressMax);
                // The paths are made relative to the export folder and sorted so the comparison
                // does not depend on the order the files were enumerated in. Each item goes into a
                // folder named after its MessageID.
                var written = Directory.GetFiles(dirName, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dirName, f)).OrderBy(f => f);
                Assert.Equal(new[] { Path.Combine("501", "501.zfo"), Path.Combine("502", "c.txt") }, written);
                // The .zfo file holds the message's FileData byte for byte.
                Assert.Equal(messages[0].FileData.ToArray(), File.ReadAllBytes(Path.Combine(dirName, "501", "501.zfo")));
                Assert.Equal(environment.Files["c.txt"], File.ReadAllBytes(Path.Combine(dirName, "502", "c.txt")));
            }
        }

        [Fact]
        public async Task PrepareToSendCopiesIntoATempFolder()
        {
            using (var environment = new TestEnvironment())
            {
                var messages = await environment.Download();
                // One attachment of 501 and the whole of 502 are marked. The expected result lists
                // them in message order: b.xyz, then 502.zfo.
                messages[0].Files[1].Marked = true;
                messages[1].Marked = true;

                var files = await DBoxCore.PrepareToSend(new ProgressUI(), messages);

                Assert.Equal(new[] { "b.xyz", "502.zfo" }, files.Select(Path.GetFileName));
                Assert.All(files, f => Assert.True(File.Exists(f)));
                // The copies are expected under the system temp folder, in folders whose names
                // start with DBoxMan_.
                Assert.All(files, f => Assert.StartsWith(Path.Combine(Path.GetTempPath(), "DBoxMan_"), f));
            }
        }

        [Fact]
        public async Task PrintPrintsTheMarkedMessagesInTheGivenOrder()
        {
            using (var environment = new TestEnvironment())
            {
                var messages = await environment.Download();
                var printed = new List<string>();
                // The print hook receives each message that is printed; recording the IDs lets the
                // test check which messages were printed and in what order.
                DBoxCore.PrintMessage = m => printed.Add(m.MessageID);
                messages[0].Marked = true;
                messages[1].Marked = true;

                // Printing follows the order of the list passed in, not the order of the message
                // IDs.
                await DBoxCore.PrintMessages(new ProgressUI(), new List<Message> { messages[1], messages[0] });
                Assert.Equal(new[] { "502", "501" }, printed);

                printed.Clear();
                messages[1].Marked = false;
                await DBoxCore.PrintMessages(new ProgressUI(), new List<Message> { messages[1], messages[0] });
                Assert.Equal(new[] { "501" }, printed);
            }
        }

        [Fact]
        public async Task AbortStopsBeforeTheSecondItem()
        {
            using (var environment = new TestEnvironment())
            {
                var messages = await environment.Download();
                // Every message is marked. Each operation gets its own ProgressUI(1), because the
                // abort count is kept per instance. With one item allowed, the second item is
                // aborted.
                messages.ForEach(m => m.Marked = true);
                var printed = new List<string>();
                DBoxCore.PrintMessage = m => printed.Add(m.MessageID);

                await DBoxCore.PrintMessages(new ProgressUI(1), messages);
                var files = await DBoxCore.PrepareToSend(new ProgressUI(1), messages);
                var dirName = Path.Combine(environment.Home, "export");
                await DBoxCore.ExportMessages(new ProgressUI(1), messages, dirName);

                Assert.Equal(new[] { "501" }, printed);
                Assert.Single(files);
                Assert.Single(Directory.GetFiles(dirName, "*", SearchOption.AllDirectories));
            }
        }
    }
}

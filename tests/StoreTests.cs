/*
 * Checks what DBoxCore keeps in its store file under the test home. A first start records a 30-day
 * trial, and a seeded FirstStart 31 days back reads as expired. An added tag is saved and reloaded
 * by Init, but counts as used only once a message carries it.
 */
using System;
using System.IO;
using System.Linq;
using DBoxMan.Core;
using Xunit;

namespace DBoxMan.Tests
{
    public class StoreTests
    {
        [Fact]
        public void TrialRunsThirtyDaysFromTheFirstStart()
        {
            // The time is taken before the environment runs Init, so the expiration date must fall
            // between 30 days after this time and 30 days after the check.
            var before = DateTime.Now;
            using (new TestEnvironment())
            {
                Assert.Equal(RegStates.Trial, DBoxCore.RegState);
                Assert.InRange(DBoxCore.RegExpirationDate, before.AddDays(30), DateTime.Now.AddDays(30));
            }

            var firstStart = DateTime.Now.AddDays(-31);
            // Seeding store.json with a round-trip ("o") FirstStart 31 days back puts it past the
            // 30 days. The expiration date must equal FirstStart plus 30 days exactly.
            using (new TestEnvironment("{\"FirstStart\":\"" + firstStart.ToString("o") + "\"}"))
            {
                Assert.Equal(RegStates.Expired, DBoxCore.RegState);
                Assert.Equal(firstStart.AddDays(30), DBoxCore.RegExpirationDate);
            }
        }

        [Fact]
        public void AddedTagIsStoredAndUnusedUntilAMessageHasIt()
        {
            using (var environment = new TestEnvironment())
            {
                var tag = DBoxCore.AddTag("Faktury");

                Assert.Contains(DBoxCore.GetTags(false), t => t.ID == tag.ID && t.Name == "Faktury");
                // No message carries the new tag, so the list of used tags is empty.
                Assert.Empty(DBoxCore.GetTags(true));

                DBoxCore.Init();
                Assert.Equal(new[] { "Faktury" }, DBoxCore.GetTags(false).Select(t => t.Name));
                // The store lives in Home/DBoxMan/store.json, which is the same path the
                // constructor seeds.
                Assert.Contains("Faktury", File.ReadAllText(Path.Combine(environment.Home, "DBoxMan", "store.json")));
            }
        }
    }
}

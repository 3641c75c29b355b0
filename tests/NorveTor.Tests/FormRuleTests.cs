using System.Linq;
using Xunit;

namespace PriroLix.Tests
{
    public class FormRuleTests
    {
        private static NotificationItem Item(int id, string title = null)
        {
            return new NotificationItem { id = id, title = title ?? "#" + id };
        }

        [Fact]
        public void SyncKeepsOneCardPerIdNewestFirstAndDropsMissingOnes()
        {
            using (var form = new NotificationStackForm())
            {
                form.AddNotifications(new[] { Item(2), Item(9) });
                // Worked case: before this call the cards are 2 and 9, and the list holds a
                // duplicate id 5, a null and a new id 11. The expected result is 11, 5, 2: id 9 is
                // dropped because it is missing and the null is skipped. The later "son" wins for
                // id 5, while the existing card 2 keeps "#2" rather than taking "yeni".
                form.SyncNotifications(new[] { Item(5, "ilk"), Item(2, "yeni"), null, Item(11), Item(5, "son") });

                var cards = Ui.Cards(form);
                Assert.Equal(new[] { 11, 5, 2 }, cards.Select(n => n.id));
                Assert.Equal("son", cards[1].title);
                Assert.Equal("#2", cards[2].title);
            }
        }

        [Fact]
        public void RemovingTheLastCardHidesTheWindow()
        {
            using (var form = new NotificationStackForm())
            {
                form.SyncNotifications(new[] { Item(3), Item(4) });
                form.Show();

                form.RemoveNotification(4);
                // Removing id 99, which has no card, is expected to change nothing and leave the
                // window visible.
                form.RemoveNotification(99);
                Assert.True(form.Visible);
                Assert.Equal(3, Ui.Cards(form).Single().id);

                // Only when the last remaining card goes is the window expected to hide.
                form.RemoveNotification(3);
                Assert.False(form.Visible);
            }
        }

        [Theory]
        [InlineData("Gentle", "Gentle")]
        [InlineData("Bilinmeyen", "Asterisk")]
        [InlineData(null, "Asterisk")]
        public void SettingsSoundFallsBackToAsterisk(string stored, string shown)
        {
            // Both an unrecognised stored name and null are expected to show as "Asterisk", while
            // a known name like "Gentle" passes through.
            using (var form = new SettingsForm(new Config { NotificationSound = stored }))
            {
                Assert.Equal(shown, form.NotificationSound);
            }
        }
    }
}

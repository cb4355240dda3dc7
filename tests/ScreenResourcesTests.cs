using System;
using System.Text;
using System.Threading.Tasks;
using ScreenResources;
using Xunit;

namespace Backend.Tests
{
    public class ScreenResourcesTests
    {
        const string Text = "Placeholder: no caller names a screen resource yet.\n";

        [Fact]
        public async Task PlaceholderIsListedFoundAndRead()
        {
            Assert.Contains("Placeholder.txt", Resources.ContainedResources);
            Assert.Contains("Placeholder.txt", Resources.GetResourceEntries("/placeholder"));

            Assert.Equal(Text, Resources.GetString("placeholder.txt"));
            Assert.Equal(Text, Resources.GetString("\\PLACEHOLDER.TXT"));
            Assert.Equal(Text, await Resources.GetStringAsync("/Placeholder.txt/"));
            Assert.Equal(Encoding.UTF8.GetBytes(Text), Resources.GetBytes("Placeholder.txt"));
        }

        [Fact]
        public async Task MissingPathThrowsUnlessAskedNotTo()
        {
            Assert.Throws<Exception>(() => Resources.GetStream("missing.txt"));
            await Assert.ThrowsAsync<Exception>(() => Resources.GetStringAsync("missing.txt"));
            Assert.Null(Resources.GetStream("missing.txt", false));
            Assert.Null(Resources.GetString("missing.txt", false));
            Assert.Null(await Resources.GetStringAsync("missing.txt", false));
            Assert.Null(Resources.GetBytes("missing.txt", false));
        }
    }
}

using System.Linq;
using System.Reflection;
using LocalizationResources;
using Xunit;

namespace Backend.Tests
{
    public class LocalizationResourcesTests
    {
        [Fact]
        public void EveryStringHasText()
        {
            var properties = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToList();

            Assert.Equal(207, properties.Count);
            Assert.All(properties, p => Assert.False(string.IsNullOrWhiteSpace((string)p.GetValue(null)), p.Name));
            Assert.Equal("File", Strings.MenuFile);
        }
    }
}

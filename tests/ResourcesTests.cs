/*
 * Checks by reflection that the resources class exposes exactly 29 public static Bitmap properties
 * and that each one returns a Bitmap when read.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Wo.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryPropertyReturnsItsBitmap()
        {
            var properties = typeof(Wo.Properties.Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(Bitmap)).ToList();
            Assert.Equal(29, properties.Count);
            Assert.All(properties, p => Assert.IsType<Bitmap>(p.GetValue(null)));
        }
    }
}

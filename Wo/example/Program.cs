// The start of the Wo library: reads every bitmap through Wo.Properties.Resources and prints its
// name and size.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Wo.Example
{
    public static class Program
    {
        public static void Main()
        {
            var properties = typeof(Wo.Properties.Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(Bitmap)).ToList();
            foreach (PropertyInfo property in properties)
            {
                var bitmap = (Bitmap)property.GetValue(null);
                Console.WriteLine($"{property.Name} {bitmap.Width}x{bitmap.Height}");
            }
            Console.WriteLine($"{properties.Count} bitmaps");
        }
    }
}

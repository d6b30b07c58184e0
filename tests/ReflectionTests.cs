/*
 * Checks the reflection helpers on small sample types. GenerateCode writes a C#-like outline of a
 * type's members, GetStaticFields lists static fields including inherited ones, and NameAttribute
 * supplies a display name or null.
 */
using System;
using System.Reflection;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class OutlinedBase
    {
        public static int BaseCounter;
    }

    [Name("Outlined sample")]
    public class OutlinedSample : OutlinedBase
    {
        public static int Counter;
    }

    /// <summary>
    /// Declares one member of each kind the outline is checked for: private and protected static
    /// fields, a constructor, a property with a private setter, an event and a method.
    /// </summary>
    public class HiddenFields
    {
        private int count;
        protected static string label = "label";

        public HiddenFields(int count)
        {
            this.count = count;
        }

        public int Count { get; private set; }

        public event EventHandler Changed;

        public int Add(int a, int b) => a + b + count + label.Length + (Changed == null ? 0 : 1);
    }

    public class ReflectionTests
    {
        [Fact]
        public void OutlineListsTheMembersOfTheType()
        {
            // A property appears as a block that lists each accessor with its own visibility. Its
            // get_ method is not listed a second time as an ordinary method.
            var outline = typeof(HiddenFields).GetTypeInfo().GenerateCode("");

            Assert.StartsWith("public class " + typeof(HiddenFields).FullName, outline);
            Assert.Contains("    // ------ FIELDS ------", outline);
            Assert.Contains("    private System.Int32 count;", outline);
            Assert.Contains("    protected static System.String label;", outline);
            Assert.Contains("    public .ctor(System.Int32 count);", outline);
            Assert.Contains("    System.Int32 Count\n    {\n        public get;\n        private set;\n    }".Replace("\n", Environment.NewLine), outline);
            Assert.Contains("    public event System.EventHandler Changed;", outline);
            Assert.Contains("    public System.Int32 Add(System.Int32 a, System.Int32 b);", outline);
            Assert.DoesNotContain("get_Count", outline);
        }

        [Fact]
        public void StaticFieldsAndNamesComeFromTheType()
        {
            // The static field declared on the type comes before the one inherited from
            // OutlinedBase.
            Assert.Equal(new[] { "Counter", "BaseCounter" }, Array.ConvertAll(System.Linq.Enumerable.ToArray(typeof(OutlinedSample).GetStaticFields()), f => f.Name));
            Assert.Equal("Outlined sample", NameAttribute.GetName(typeof(OutlinedSample)));
            // A type without the attribute gives null, and an empty name is rejected with
            // ArgumentEmptyException.
            Assert.Null(NameAttribute.GetName(typeof(OutlinedBase)));
            Assert.Throws<ArgumentEmptyException>(() => new NameAttribute(""));
        }
    }
}

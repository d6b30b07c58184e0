namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Specifies the user-friendly name of a class, struct or interface.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1019:DefineAccessorsForAttributeArguments", Justification = "Name can be easily extracted")]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    public class NameAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NameAttribute"/> class.
        /// </summary>
        /// <param name="name">The name of the type.</param>
        public NameAttribute(string name)
        {
            Requires.NotEmpty(name, nameof(name));
            Name = name;
        }

        /// <summary>
        /// Gets or sets the type name.
        /// </summary>
        /// <value>The type's chosen (user-friendly) name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Returns null when the type has no NameAttribute. Inherited = false keeps a derived type
        /// from reporting its base's name. AllowMultiple = false means a type carries at most one.
        /// </summary>
        public static string GetName(Type type)
        {
            if (Attribute.GetCustomAttribute(type, typeof(NameAttribute)) is NameAttribute nameAttribute)
            {
                return nameAttribute.Name;
            }

            return null;
        }
    }
}

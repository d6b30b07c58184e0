/*
 * Null-aware wrappers around VectorHelper's attribute conversion. A missing vector becomes a null
 * attribute, which XElement content ignores, and a missing attribute reads back as null.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System.Windows;
    using System.Xml.Linq;

    public static class NullableVectorHelper
    {
        public static XAttribute ToXAttribute(this Vector? vector, string name, int decimalPlaces = -1)
        {
            return vector.HasValue ? VectorHelper.ToXAttribute(vector.Value, name, decimalPlaces) : null;
        }

        public static Vector? FromXAttribute(XAttribute attribute)
        {
            return attribute == null
                ? (Vector?)null
                : VectorHelper.FromXAttribute(attribute);
        }
    }
}

using System;
using System.Globalization;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility
{
   /// <summary>
   /// Wrapper of the <see cref="TimeSpan"/> structure.
   /// </summary>
   public static class TimeSpanHelper
   {
      /// <summary>
      /// Creates an instance of the 'TimeSpan' structure from <see cref="XAttribute"/> in XML format.
      /// </summary>
      /// <param name="xAttribute">The XML attribute.</param>
      public static TimeSpan FromXAttribute(XAttribute xAttribute)
      {
         // The invariant TimeSpan form such as "00:01:30" is tried first. The explicit conversion
         // then reads the XML duration form such as "PT1M30S" and throws FormatException if
         // neither fits.
         if (TimeSpan.TryParse(xAttribute.Value, CultureInfo.InvariantCulture, out TimeSpan value))
         {
            return value;
         }

         return (TimeSpan)xAttribute;
      }
      /// <summary>
      /// Creates an instance of the 'TimeSpan' structure from <see cref="XElement"/> in XML format.
      /// </summary>
      /// <param name="xElement">The XML element.</param>
      public static TimeSpan FromXElement(XElement xElement)
      {
         // Value joins the text of all descendants.
         if (TimeSpan.TryParse(xElement.Value, CultureInfo.InvariantCulture, out TimeSpan value))
         {
            return value;
         }

         return (TimeSpan)xElement;
      }
   }
}

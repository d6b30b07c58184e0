/*
 * Saves a CSharpCompiler's settings, references and source text as an XElement and restores them
 * from one, and reports the outcome of the last build from EmitResult. Restoring goes through the
 * public setters, so each value that differs raises its events and marks the project as needing
 * compilation.
 */
using System.Linq;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility
{
    public static class ExtentionsToCSharpCompiler
    {
        public static XElement ToXElement(this CSharpCompiler cSharpCompiler, string name)
        {
            // A null path or text is written as an empty string; references are written one child
            // each, in list order.
            return new XElement(name,
                new XAttribute("GenerateInMemory", cSharpCompiler.GenerateInMemory),
                new XAttribute("AllowUnsafe", cSharpCompiler.AllowUnsafe),
                new XAttribute("OutputAssemblyPath", cSharpCompiler.OutputAssemblyPath ?? string.Empty),
                new XElement("References",
                    cSharpCompiler.References.Select(reference => new XElement("Reference", reference))),
                new XElement("Text", cSharpCompiler.Text ?? string.Empty));
        }

        public static void SetupFromXElement(this CSharpCompiler cSharpCompiler, XElement element, bool ignoreReferences = false)
        {
            // Each attribute and the Text element must be present; a missing one is null, and the
            // cast or the Value read throws.
            cSharpCompiler.GenerateInMemory = (bool)element.Attribute("GenerateInMemory");
            cSharpCompiler.AllowUnsafe = (bool)element.Attribute("AllowUnsafe");
            cSharpCompiler.OutputAssemblyPath = element.Attribute("OutputAssemblyPath").Value;
            cSharpCompiler.Text = element.Element("Text").Value;
            var referencesElement = element.Element("References");

            if(!ignoreReferences)
            {
                // With ignoreReferences true, the current reference list is left as it is.
                CollectionHelper.Reset(cSharpCompiler.References, referencesElement
                .Elements("Reference")
                .Select(referenceElement => referenceElement.Value));
            }            
        }

        public static bool IsCompilationFinished(this CSharpCompiler cSharpCompiler)
        {
            // True after any Compile that emitted, whether or not it succeeded; false before the
            // first build.
            return cSharpCompiler.EmitResult != null;
        }

        public static bool IsCompilationSuccessfull(this CSharpCompiler cSharpCompiler)
        {
            return cSharpCompiler.EmitResult?.Success ?? false;
        }
    }
}

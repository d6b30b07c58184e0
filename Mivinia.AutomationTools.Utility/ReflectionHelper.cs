/*
 * Renders reflection metadata as C#-like declaration text, with one GenerateCode overload per
 * member kind. Each overload writes the given indent, an accessibility keyword taken from the
 * member's visibility flags (or its accessor's), an optional static, and then types and names. The
 * TypeInfo overload calls the field, constructor, property, event and method overloads with a
 * deeper indent and groups their output under section headings. Type names come from
 * Type.ToString, so they appear in CLR form such as System.Int32 rather than C# keywords.
 * GetStaticFields separately gathers public static fields along a type's base chain.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections.Generic;

namespace Mivinia.AutomationTools.Utility
{
    public static class ReflectionHelper
    {
        public static string GenerateCode(this FieldInfo fieldInfo, string indent)
        {
            // The builder starts with the indent, so the returned line is already indented.
            var sb = new StringBuilder(indent);

            // Only the first matching check writes a keyword.
            if (fieldInfo.IsPublic)
                sb.Append("public ");
            else if (fieldInfo.IsPrivate)
                sb.Append("private ");
            else if (fieldInfo.IsAssembly)
                sb.Append("internal ");
            else if (fieldInfo.IsFamilyOrAssembly)
                sb.Append("protected internal ");
            else if (fieldInfo.IsFamily)
                sb.Append("protected ");

            if (fieldInfo.IsStatic)
                sb.Append("static ");

            // Appending a Type uses its ToString: a public static int field named Count becomes
            // "public static System.Int32 Count;", and a List<string> field type shows as
            // System.Collections.Generic.List`1[System.String].
            sb.Append(fieldInfo.FieldType);
            sb.Append(' ');
            sb.Append(fieldInfo.Name);
            sb.Append(';');

            return sb.ToString();
        }

        public static string GenerateCode(this ConstructorInfo ctorInfo, string indent)
        {
            var sb = new StringBuilder(indent);

            if (ctorInfo.IsPublic)
                sb.Append("public ");
            else if (ctorInfo.IsPrivate)
                sb.Append("private ");
            else if (ctorInfo.IsAssembly)
                sb.Append("internal ");
            else if (ctorInfo.IsFamilyOrAssembly)
                sb.Append("protected internal ");
            else if (ctorInfo.IsFamily)
                sb.Append("protected ");

            if (ctorInfo.IsStatic)
                sb.Append("static ");

            // ConstructorInfo.Name is .ctor for an instance constructor and .cctor for a static
            // one, so a public constructor taking int size renders as "public .ctor(System.Int32
            // size);".
            sb.Append(ctorInfo.Name);
            sb.Append('(');

            var parameters = ctorInfo.GetParameters();
            // The first parameter is written without a separator and each later one is preceded by
            // ", "; with no parameters the result ends in "();".
            if (parameters.Length > 0)
            {
                var parameter = parameters[0];
                sb.Append(parameter.ParameterType);
                sb.Append(' ');
                sb.Append(parameter.Name);

                for (int i = 1; i < parameters.Length; i++)
                {
                    sb.Append(", ");

                    parameter = parameters[i];
                    sb.Append(parameter.ParameterType);
                    sb.Append(' ');
                    sb.Append(parameter.Name);
                }
            }

            sb.Append(");");

            return sb.ToString();
        }

        public static string GenerateCode(this PropertyInfo propertyInfo, string indent)
        {
            // indent2 is the indent extended by StringHelper.Indent(4), and it prefixes each
            // accessor line inside the braces.
            var indent2 = indent + StringHelper.Indent(4);

            var sb = new StringBuilder(indent);
            // The property line itself carries no modifiers. Accessibility and static are written
            // per accessor, read from its get or set method, so a property with a public getter
            // and a private setter yields the lines "public get;" and "private set;" between the
            // braces.
            sb.Append(propertyInfo.PropertyType);
            sb.Append(' ');
            sb.AppendLine(propertyInfo.Name);

            sb.Append(indent);
            sb.AppendLine("{");

            if (propertyInfo.CanRead)
            {
                sb.Append(indent2);

                var getMethodInfo = propertyInfo.GetMethod;
                if (getMethodInfo.IsPublic)
                    sb.Append("public ");
                else if (getMethodInfo.IsPrivate)
                    sb.Append("private ");
                else if (getMethodInfo.IsAssembly)
                    sb.Append("internal ");
                else if (getMethodInfo.IsFamilyOrAssembly)
                    sb.Append("protected internal ");
                else if (getMethodInfo.IsFamily)
                    sb.Append("protected ");

                if (getMethodInfo.IsStatic)
                    sb.Append("static ");

                sb.AppendLine("get;");
            }

            if (propertyInfo.CanWrite)
            {
                sb.Append(indent2);

                var setMethodInfo = propertyInfo.SetMethod;
                if (setMethodInfo.IsPublic)
                    sb.Append("public ");
                else if (setMethodInfo.IsPrivate)
                    sb.Append("private ");
                else if (setMethodInfo.IsAssembly)
                    sb.Append("internal ");
                else if (setMethodInfo.IsFamilyOrAssembly)
                    sb.Append("protected internal ");
                else if (setMethodInfo.IsFamily)
                    sb.Append("protected ");

                if (setMethodInfo.IsStatic)
                    sb.Append("static ");

                sb.AppendLine("set;");
            }

            sb.Append(indent);
            // The closing brace has no line break after it; the caller decides what follows.
            sb.Append("}");

            return sb.ToString();
        }

        public static string GenerateCode(this EventInfo eventInfo, string indent)
        {
            var sb = new StringBuilder(indent);

            // EventInfo has no visibility flags of its own, so accessibility and static come from
            // the add accessor, giving for example "public event System.EventHandler Changed;".
            var addMethodInfo = eventInfo.AddMethod;
            if (addMethodInfo.IsPublic)
                sb.Append("public ");
            else if (addMethodInfo.IsPrivate)
                sb.Append("private ");
            else if (addMethodInfo.IsAssembly)
                sb.Append("internal ");
            else if (addMethodInfo.IsFamilyOrAssembly)
                sb.Append("protected internal ");
            else if (addMethodInfo.IsFamily)
                sb.Append("protected ");

            if (addMethodInfo.IsStatic)
                sb.Append("static ");

            sb.Append("event ");
            sb.Append(eventInfo.EventHandlerType);
            sb.Append(' ');
            sb.Append(eventInfo.Name);
            sb.Append(';');

            return sb.ToString();
        }

        public static string GenerateCode(this MethodInfo methodInfo, string indent)
        {
            var sb = new StringBuilder(indent);

            if (methodInfo.IsPublic)
                sb.Append("public ");
            else if (methodInfo.IsPrivate)
                sb.Append("private ");
            else if (methodInfo.IsAssembly)
                sb.Append("internal ");
            else if (methodInfo.IsFamilyOrAssembly)
                sb.Append("protected internal ");
            else if (methodInfo.IsFamily)
                sb.Append("protected ");

            if (methodInfo.IsStatic)
                sb.Append("static ");

            // The return type also goes through ToString, so void shows as System.Void. Parameters
            // follow the same layout as in the constructor overload.
            sb.Append(methodInfo.ReturnType);
            sb.Append(' ');
            sb.Append(methodInfo.Name);
            sb.Append('(');

            var parameters = methodInfo.GetParameters();
            if (parameters.Length > 0)
            {
                var parameter = parameters[0];
                sb.Append(parameter.ParameterType);
                sb.Append(' ');
                sb.Append(parameter.Name);

                for (int i = 1; i < parameters.Length; i++)
                {
                    sb.Append(", ");

                    parameter = parameters[i];
                    sb.Append(parameter.ParameterType);
                    sb.Append(' ');
                    sb.Append(parameter.Name);
                }
            }

            sb.Append(");");

            return sb.ToString();
        }

        public static string GenerateCode(this TypeInfo typeInfo, string indent)
        {
            var indent2 = indent + StringHelper.Indent(4);

            var sb = new StringBuilder(indent);
            // These flags select public and non-public members, both static and instance, for
            // every GetX call below.
            var bindingFlags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            if (typeInfo.IsPublic)
                sb.Append("public ");

            // IsEnum is tested before IsValueType because enums are value types too. IsClass is
            // also true for delegates, so they render as class.
            if (typeInfo.IsClass)
                sb.Append("class ");
            else if (typeInfo.IsInterface)
                sb.Append("interface ");
            else if (typeInfo.IsEnum)
                sb.Append("enum ");
            else if (typeInfo.IsValueType)
                sb.Append("struct ");

            sb.AppendLine(typeInfo.FullName);

            // The base class and each interface go on their own lines under the header, the base
            // after ": " and each interface after ", ". BaseType is null for interfaces and
            // System.Object, and GetInterfaces also lists interfaces inherited through the base
            // class.
            if (typeInfo.BaseType != null)
                sb.AppendLine(indent2 + ": " + typeInfo.BaseType.FullName);
            var interfaceTypes = typeInfo.GetInterfaces();
            if (interfaceTypes.Any())
            {
                foreach (var baseType in interfaceTypes)
                    sb.AppendLine(indent2 + ", " + baseType.FullName);
            }

            sb.Append(indent);
            sb.AppendLine("{");

            // Dropping special names removes compiler-marked fields such as an enum's value__.
            var fields = typeInfo.GetFields(bindingFlags).Where(m => !m.IsSpecialName);
            if (fields.Any())
            {
                sb.AppendLine(indent2 + "// ------ FIELDS ------");
                foreach (var item in fields)
                    sb.AppendLine(item.GenerateCode(indent2) ?? "");
                // Each non-empty section ends with a blank line, except the methods section, which
                // is followed directly by the closing brace.
                sb.AppendLine();
            }

            var ctors = typeInfo.GetConstructors(bindingFlags);
            if (ctors.Any())
            {
                sb.AppendLine(indent2 + "// --- CONSTRUCTORS ---");
                foreach (var item in ctors)
                    sb.AppendLine(item.GenerateCode(indent2) ?? "");
                sb.AppendLine();
            }

            var properties = typeInfo.GetProperties(bindingFlags);
            if (properties.Any())
            {
                sb.AppendLine(indent2 + "// ---- PROPERTIES ----");
                foreach (var item in properties)
                    sb.AppendLine(item.GenerateCode(indent2) ?? "");
                sb.AppendLine();
            }

            var events = typeInfo.GetEvents(bindingFlags);
            if (events.Any())
            {
                sb.AppendLine(indent2 + "// ------ EVENTS ------");
                foreach (var item in events)
                    sb.AppendLine(item.GenerateCode(indent2) ?? "");
                sb.AppendLine();
            }

            // Filtering special names removes property and event accessors and operator methods,
            // which would otherwise repeat the property and event sections as get_, set_, add_ and
            // remove_ methods.
            var methods = typeInfo.GetMethods(bindingFlags).Where(m => !m.IsSpecialName);
            if (methods.Any())
            {
                sb.AppendLine(indent2 + "// ----- METHODS ------");
                foreach (var item in methods)
                    sb.AppendLine(item.GenerateCode(indent2) ?? "");
            }

            sb.Append(indent);
            sb.AppendLine("}");

            return sb.ToString();
        }

        /// <summary>
        /// The recursion climbs BaseType until it reaches null, after System.Object or at an
        /// interface, and that case returns an empty array.
        /// </summary>
        public static IEnumerable<FieldInfo> GetStaticFields(this Type type)
        {
            if (type == null)
                return new FieldInfo[] { };

            // GetFields() with no flags returns only public members and leaves out static fields
            // declared on base classes, so each level of the chain contributes its own public
            // static fields.
            return type
                .GetFields()
                .Where(m => m.IsStatic)
                .Concat(type.BaseType.GetStaticFields())
                .ToCollection<FieldInfo>();
        }
    }
}

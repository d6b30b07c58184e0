/*
 * Tests AssemblyLoader and its configuration section against assemblies compiled with Roslyn into
 * fresh directories from TestHelper. Each test writes files and calls the loader, then checks
 * which assemblies the AppDomain holds and what the log contains. Native search directories are
 * read back through GetDllDirectoryW in the kernel32stub library. Log checks take the text after a
 * recorded length or search for a unique string, because every test writes to the same log.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class AssemblyLoaderTests
    {
        /// <summary>
        /// Reads back the directory that the kernel32 stand-in was given.
        /// </summary>
        [DllImport("kernel32stub", CharSet = CharSet.Unicode, EntryPoint = "GetDllDirectoryW")]
        private static extern uint GetDllDirectory(uint bufferLength, StringBuilder buffer);

        /// <summary>
        /// The buffer's capacity is passed as its length in characters; the call's return value is
        /// ignored and the text in the buffer is returned.
        /// </summary>
        private static string ReadDllDirectory()
        {
            var buffer = new StringBuilder(4096);
            GetDllDirectory((uint)buffer.Capacity, buffer);
            return buffer.ToString();
        }

        /// <summary>
        /// Writes an assembly without loading it.
        /// </summary>
        private static string Emit(string directory, string name, string text, params string[] references)
        {
            // Every compilation references the assembly holding System.Object plus any extra paths
            // given. A compile error fails the test at the assertion before the path is returned.
            var path = Path.Combine(directory, name + ".dll");
            var result = CSharpCompilation.Create(
                    name,
                    new[] { CSharpSyntaxTree.ParseText(text) },
                    new[] { typeof(object).Assembly.Location }.Concat(references).Select(r => MetadataReference.CreateFromFile(r)),
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
                .Emit(path);
            Assert.True(result.Success);
            return path;
        }

        /// <summary>
        /// Dynamic assemblies are filtered out first because reading Location on them throws;
        /// matching is by the exact file path.
        /// </summary>
        private static bool IsLoaded(string path) =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a => !a.IsDynamic && a.Location == path);

        [Fact]
        public void LoadsAssembliesFromADirectoryAndLogsOtherFiles()
        {
            var directory = TestHelper.NewDirectory();
            // The GUID suffix gives each run new assembly names. An assembly loaded into the
            // AppDomain stays there, so a repeated name would already be present.
            var id = Guid.NewGuid().ToString("N");
            var beta = Emit(directory, "Beta" + id, "namespace B { public class Base { } }");
            // Alpha's Derived inherits from Beta's Base, so both assemblies must come back from
            // the same directory.
            Emit(directory, "Alpha" + id, "namespace A { public class Derived : B.Base { } }", beta);
            var junk = Path.Combine(directory, "junk.dll");
            // junk.dll has the .dll extension but is not an assembly, so it must show up in the
            // failure log. notes.txt must not show up in the result.
            File.WriteAllText(junk, "not an assembly");
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "skipped");

            var loaded = AssemblyLoader.LoadAssembliesFromDirectory(directory).Select(a => a.GetName().Name).ToList();

            // The names are sorted before comparing because the test does not check the loader's
            // order.
            Assert.Equal(new[] { "Alpha" + id, "Beta" + id }, loaded.OrderBy(n => n));
            // The log joins the header and the failing path with a newline.
            Assert.Contains("Couldn't load the following assemblies:\n" + junk, TestHelper.ReadLog());
        }

        [Fact]
        public void LoadsAssembliesAndNativeDirectoryFromConfig()
        {
            var directory = TestHelper.NewDirectory();
            var fileDirectory = TestHelper.NewDirectory();
            var id = Guid.NewGuid().ToString("N");
            var fromDirectory = Emit(directory, "FromDirectory" + id, "public class C { }");
            var fromFile = Emit(fileDirectory, "FromFile" + id, "public class D { }");
            var missingFile = Path.Combine(fileDirectory, "missing.dll");
            // A framework assembly given by full display name and not by path; the check compares
            // FullName exactly.
            const string byName = "System.Data.Linq, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

            // The section has two directory entries, one of them missing, a native library
            // directory, two file entries, one of them missing, and one assembly name. The missing
            // file must be logged while the other entries still load.
            TestHelper.WriteConfigSection(new XElement("AssemblyLoader",
                new XElement("LoadAssemblyDirectories",
                    new XElement("Directory", new XAttribute("Path", directory)),
                    new XElement("Directory", new XAttribute("Path", Path.Combine(directory, "missing")))),
                new XElement("NativeLibraryDirectory", new XAttribute("Path", fileDirectory)),
                new XElement("LoadAssembliesFromFiles",
                    new XElement("LoadAssemblyFrom", new XAttribute("Path", fromFile)),
                    new XElement("LoadAssemblyFrom", new XAttribute("Path", missingFile))),
                new XElement("LoadAssembliesByNames",
                    new XElement("LoadAssemblyByName", new XAttribute("AssemblyName", byName)))));

            AssemblyLoaderConfigurationSection.LoadAssembliesFromConfig();
            // Loading from configuration runs before the native directory is set; the last
            // assertion expects fileDirectory as given in NativeLibraryDirectory.
            AssemblyLoaderConfigurationSection.SetNativeLibSearchDirFromConfig();

            Assert.True(IsLoaded(fromDirectory));
            Assert.True(IsLoaded(fromFile));
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.FullName == byName);
            Assert.Contains("Couldn't load assembly " + missingFile, TestHelper.ReadLog());
            Assert.Equal(fileDirectory, ReadDllDirectory());
        }

        [Fact]
        public void NativeDirectoriesReachKernel32AndFailuresAreLogged()
        {
            var directory = TestHelper.NewDirectory();
            Directory.CreateDirectory(Path.Combine(directory, "sub"));
            var missing = Path.Combine(directory, "missing");

            // A directory that does not exist is still passed through unchanged, as the read-back
            // shows; the second call replaces it.
            AssemblyLoader.SetNativeDllSearchDirectory(missing);
            Assert.Equal(missing, ReadDllDirectory());
            AssemblyLoader.SetNativeDllSearchDirectory(directory);
            Assert.Equal(directory, ReadDllDirectory());

            // Records the log length so that the checks below look only at text written after this
            // point.
            var logLength = TestHelper.ReadLog().Length;
#pragma warning disable CS0612
            // AddNativeDllSearchDirectory is marked obsolete, hence the CS0612 suppression. An
            // existing directory must add no AddDllDirectory failure to the log.
            AssemblyLoader.AddNativeDllSearchDirectory(directory);
            Assert.DoesNotContain("AddDllDirectory(", TestHelper.ReadLog().Substring(logLength));

            // A missing directory with the second argument false must log the failed
            // AddDllDirectory call with its path.
            AssemblyLoader.AddNativeDllSearchDirectory(missing, false);
#pragma warning restore CS0612
            Assert.Contains("AddDllDirectory('" + missing + "') failed", TestHelper.ReadLog().Substring(logLength));
        }
    }
}

/*
 * Exercises CSharpCompiler end to end: each test builds a compiler around a small script, then
 * checks compiling in memory and to a file, recovery after a syntax error, the change flag and its
 * event, checkpoint insertion and removal, and saving settings to XML. NewCompiler sets the text,
 * in-memory output and a fixed reference list. RunTwice reaches the compiled method by reflection,
 * so it only works after a successful Compile has set OutputAssembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class CSharpCompilerTests
    {
        private const string Script =
@"namespace Scripts
{
    public static class Calculator
    {
        public static int Twice(int value)
        {
            var result = value * 2;
            System.Console.Write(string.Empty);
            return result;
        }
    }
}";

        private static CSharpCompiler NewCompiler(string text)
        {
            var compiler = new CSharpCompiler { Text = text, GenerateInMemory = true };
            // Reset replaces the reference list with the core library and the assembly holding
            // Uri, so every test starts from the same two references whatever the default list is.
            compiler.References.Reset(new[] { typeof(object).Assembly.Location, typeof(Uri).Assembly.Location });
            return compiler;
        }

        /// <summary>
        /// Looks the class up by its full name and invokes the static method with a null target;
        /// the cast unboxes the int result. A null OutputAssembly fails here.
        /// </summary>
        private static int RunTwice(CSharpCompiler compiler, int value) =>
            (int)compiler.OutputAssembly.GetType("Scripts.Calculator").GetMethod("Twice").Invoke(null, new object[] { value });

        [Fact]
        public void ScriptCompilesInMemoryAndToAFileAndItsTypeRuns()
        {
            var compiler = NewCompiler(Script);

            compiler.Compile();

            Assert.True(compiler.IsCompilationSuccessfull());
            Assert.Equal(42, RunTwice(compiler, 21));

            var path = Path.Combine(TestHelper.NewDirectory(), "twice.dll");
            // Both settings change before the second Compile, which must then write to the path.
            // The reflection call after it still runs the code, returning 5 * 2 = 10.
            compiler.GenerateInMemory = false;
            compiler.OutputAssemblyPath = path;
            compiler.Compile();

            Assert.True(File.Exists(path));
            Assert.Equal(10, RunTwice(compiler, 5));

            // A rebuild to the same file loads the new code.
            compiler.Text = Script.Replace("value * 2", "value * 3");
            compiler.Compile();
            Assert.True(compiler.IsCompilationSuccessfull());
            // 5 * 3 = 15 shows that the replaced expression runs, not the earlier build.
            Assert.Equal(15, RunTwice(compiler, 5));
        }

        [Fact]
        public void SyntaxErrorFailsAndIsRebuiltOnTheNextCompile()
        {
            // Removing the semicolon after value * 2 makes the script fail to parse.
            var compiler = NewCompiler(Script.Replace("value * 2;", "value * 2"));

            compiler.Compile();

            Assert.True(compiler.IsCompilationFinished());
            Assert.False(compiler.IsCompilationSuccessfull());
            Assert.Null(compiler.OutputAssembly);
            // A failed build leaves the project marked as needing compilation, and the successful
            // build below clears the mark.
            Assert.True(compiler.ProjectNeedsCompilation);

            compiler.Text = Script;
            compiler.Compile();
            Assert.True(compiler.IsCompilationSuccessfull());
            Assert.False(compiler.ProjectNeedsCompilation);
        }

        [Fact]
        public void ChangingAllowUnsafeNeedsANewBuild()
        {
            var compiler = NewCompiler(Script);
            compiler.Compile();
            int modifications = 0;
            // The handler is attached after the first build so that only the AllowUnsafe change is
            // counted, and the test expects exactly one event.
            compiler.ProjectModified += (s, e) => modifications++;

            compiler.AllowUnsafe = true;

            Assert.True(compiler.ProjectNeedsCompilation);
            Assert.Equal(1, modifications);
        }

        [Fact]
        public void CheckpointsAreInsertedAndRemoved()
        {
            var compiler = NewCompiler(Script);

            compiler.GenerateCheckpoints("Checkpoint");

            // Each call goes at the start of its statement line with that line's 1-based number,
            // and the return line gets none.
            Assert.Contains("Checkpoint(7); var result = value * 2;", compiler.Text);
            Assert.Contains("Checkpoint(8); System.Console.Write(string.Empty);", compiler.Text);
            Assert.DoesNotContain("Checkpoint(9)", compiler.Text);
            // Equal line counts show that no lines are added, so the numbers still match the lines
            // after insertion.
            Assert.Equal(Script.Split('\n').Length, compiler.Text.Split('\n').Length);

            compiler.DeleteCheckpoints("Checkpoint");

            // Deleting the checkpoints restores the exact original text.
            Assert.Equal(Script, compiler.Text);
        }

        [Fact]
        public void SettingsSurviveAnXmlRoundTrip()
        {
            var compiler = NewCompiler(Script);
            compiler.AllowUnsafe = true;
            compiler.OutputAssemblyPath = "out.dll";

            var restored = new CSharpCompiler();
            // Going through ToString and Parse checks the text form, not just the in-memory
            // element.
            restored.SetupFromXElement(XElement.Parse(compiler.ToXElement("Compiler").ToString()));

            // XML parsing turns CRLF into LF, so both sides are compared with LF only.
            Assert.Equal(Script.Replace("\r\n", "\n"), restored.Text.Replace("\r\n", "\n"));
            Assert.True(restored.GenerateInMemory);
            Assert.True(restored.AllowUnsafe);
            Assert.Equal("out.dll", restored.OutputAssemblyPath);
            Assert.Equal(compiler.References, restored.References);

            var kept = new CSharpCompiler();
            kept.SetupFromXElement(compiler.ToXElement("Compiler"), ignoreReferences: true);
            // With ignoreReferences the saved list is skipped, and a new compiler keeps System.dll
            // as its only reference.
            Assert.Equal(new[] { "System.dll" }, kept.References);
            // An element holding only GenerateInMemory lacks the other settings, and reading it
            // throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => kept.SetupFromXElement(new XElement("Compiler", new XAttribute("GenerateInMemory", true))));
        }
    }
}

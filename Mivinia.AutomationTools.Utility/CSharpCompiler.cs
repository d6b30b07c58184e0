/*
 * Compiles one C# source string with Roslyn into a library, written either to a file or to memory,
 * and loads the result as an Assembly. Each public setter and each change to References marks
 * ProjectNeedsCompilation and raises ProjectModified. Compile returns at once while that flag is
 * false and clears it only after a successful emit, so a failed build runs again on the next call.
 * GenerateCheckpoints and DeleteCheckpoints rewrite Text by adding or removing calls to a named
 * method, which marks the project dirty again through the Text setter. Metadata references are
 * cached in a static dictionary shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Holds a script's source, references and output options. Changing text, references, in-memory
    /// mode, output path or AllowUnsafe marks the project as needing compilation.
    /// </summary>
    public class CSharpCompiler
    {
        /// <summary>
        /// Default source; it is built like any other text, and Compile still has work to do on a
        /// new instance because projectNeedsCompilation starts true.
        /// </summary>
        private string text = @"namespace MyNamespace
{
    public class Program
    {
        public static void Main()
        {
            System.Console.WriteLine(""Hello World!"");
        }
    }
}"; 
        private EmitResult emitResult;
        private bool generateInMemory;
        private string outputAssemblyPath;
        private Assembly outputAssembly;
        /// <summary>
        /// Starts true so the first Compile call builds even if no property was ever set.
        /// </summary>
        private bool projectNeedsCompilation = true;
        private bool allowUnsafe;

        public CSharpCompiler()
        {
            References = new ObservableList<string>();
            References.Add("System.dll");

            // Subscribed after the default Add, so that reference does not raise ProjectModified
            // during construction; every later change to the list does.
            References.CollectionChanged += (s, e) =>
            {
                ProjectNeedsCompilation = true;
                EventHandlerHelper.RaiseEvent(ProjectModified, this);
            };
        }

        public string Text
        {
            get { return text; }
            set
            {
                // Assigning the current value is ignored, so no events fire and an already built
                // project stays built.
                if (value != text)
                {
                    text = value;
                    // TextChanged is raised before the flag is set, so its handlers still see the
                    // old ProjectNeedsCompilation value.
                    EventHandlerHelper.RaiseEvent(TextChanged, this);
                    ProjectNeedsCompilation = true;
                    EventHandlerHelper.RaiseEvent(ProjectModified, this);
                }
            }
        }

        public bool GenerateInMemory
        {
            get { return generateInMemory; }
            set 
            {
                if (value != generateInMemory)
                {
                    generateInMemory = value;
                    EventHandlerHelper.RaiseEvent(GenerateInMemoryChanged, this);
                    ProjectNeedsCompilation = true;
                    EventHandlerHelper.RaiseEvent(ProjectModified, this);
                }
            }
        }

        public ObservableList<string> References { get; }

        public string OutputAssemblyPath
        {
            get { return outputAssemblyPath; }
            set 
            {
                if (value != outputAssemblyPath)
                {
                    outputAssemblyPath = value;
                    EventHandlerHelper.RaiseEvent(OutputAssemblyPathChanged, this);
                    ProjectNeedsCompilation = true;
                    EventHandlerHelper.RaiseEvent(ProjectModified, this);
                }
            }
        }

        /// <summary>
        /// Unlike the public setters, this raises EmitResultChanged on every assignment, including
        /// the null set at the start of Compile.
        /// </summary>
        public EmitResult EmitResult
        {
            get { return emitResult; }
            private set 
            {
                emitResult = value;
                EventHandlerHelper.RaiseEvent(EmitResultChanged, this);
            }
        }

        public Assembly OutputAssembly
        {
            get { return outputAssembly; }
            private set
            {
                outputAssembly = value;
                EventHandlerHelper.RaiseEvent(OutputAssemblyChanged, this);
            }
        }

        public bool ProjectNeedsCompilation
        {
            get { return projectNeedsCompilation; }
            private set
            {
                if(value != projectNeedsCompilation)
                {
                    projectNeedsCompilation = value;
                    EventHandlerHelper.RaiseEvent(ProjectNeedsCompilationChanged, this);
                }
            }
        }

        public bool AllowUnsafe
        {
            get { return allowUnsafe; }
            set
            {
                if (value != allowUnsafe)
                {
                    allowUnsafe = value;
                    EventHandlerHelper.RaiseEvent(AllowUnsafeChanged, this);
                    ProjectNeedsCompilation = true;
                    EventHandlerHelper.RaiseEvent(ProjectModified, this);
                }
            }
        }

        public event EventHandler TextChanged;
        public event EventHandler GenerateInMemoryChanged;
        public event EventHandler OutputAssemblyPathChanged;
        public event EventHandler OutputAssemblyChanged;
        public event EventHandler EmitResultChanged;
        public event EventHandler ProjectNeedsCompilationChanged;
        public event EventHandler AllowUnsafeChanged;
        public event EventHandler ProjectModified;

        public void Compile()
        {
            if(!ProjectNeedsCompilation)
            {
                return;
            }

            // Cleared first so IsCompilationFinished reads false until this build's emit result is
            // stored.
            EmitResult = null;

            // Goes through the setter, so replacing an empty path with "script.dll" also raises
            // OutputAssemblyPathChanged and ProjectModified; the path names the assembly even when
            // GenerateInMemory is true.
            OutputAssemblyPath = StringHelper.IsNotEmpty(OutputAssemblyPath) ? OutputAssemblyPath : "script.dll";

            var syntaxTree = CSharpSyntaxTree.ParseText(text);

            // Select is lazy, so GetMetadataReference runs as Create enumerates the list, and a
            // reference file that cannot be read makes Compile throw there.
            var metaDataReferences = References.Select(GetMetadataReference);

            var options = new CSharpCompilationOptions(
                allowUnsafe: allowUnsafe,
                outputKind: OutputKind.DynamicallyLinkedLibrary);

            // The assembly name is the output file name without its extension, for example
            // "out/tool.dll" gives "tool".
            var compilation = CSharpCompilation.Create(
                Path.GetFileNameWithoutExtension(OutputAssemblyPath), 
                syntaxTrees: new[] { syntaxTree },
                options: options,
                references: metaDataReferences);

            if (GenerateInMemory)
            {
                var memoryStream = new MemoryStream();
                EmitResult = compilation.Emit(memoryStream);

                if (EmitResult.Success)
                {
                    // ToArray copies the emitted image; each successful build loads a separate
                    // Assembly object from those bytes.
                    OutputAssembly = Assembly.Load(memoryStream.ToArray());
                }
                else
                {
                    OutputAssembly = null;
                }
            }
            else
            {
                EmitResult = compilation.Emit(OutputAssemblyPath);

                // Loaded from the file's bytes, so the file is not locked for the next emit and a
                // rebuild to the same path loads the new assembly.
                if (EmitResult.Success)
                {
                    OutputAssembly = Assembly.Load(File.ReadAllBytes(OutputAssemblyPath));
                }
                else
                {
                    OutputAssembly = null;
                }
            }

            // On failure the flag stays true, so the next Compile rebuilds even though nothing was
            // edited.
            if(emitResult.Success)
            {
                ProjectNeedsCompilation = false;
            }
        }

        /// <summary>
        /// The rewritten tree is printed back into Text, so events fire only if at least one
        /// statement received a checkpoint call.
        /// </summary>
        public void GenerateCheckpoints(string checkpointMethodName)
        {
            var syntaxTree = CSharpSyntaxTree.ParseText(text);

            var modified = new CheckpointInserter(checkpointMethodName).Visit(syntaxTree.GetRoot());

            Text = modified.ToFullString();
        }

        public void DeleteCheckpoints(string checkpointMethodName)
        {
            var syntaxTree = CSharpSyntaxTree.ParseText(text);

            var tree = syntaxTree.GetRoot();

            var invocationSyntaxNodes = tree.DescendantNodes(null, false).OfType<InvocationExpressionSyntax>();

            // A call matches when the first name found inside it, in document order, prints
            // exactly as checkpointMethodName; for "Check(12)" that name is "Check".
            var nodesToDelete = invocationSyntaxNodes.Where((InvocationExpressionSyntax invocation) => 
                {
                    return invocation.DescendantNodes(null, false).OfType<NameSyntax>().FirstOrDefault()?.ToString() == checkpointMethodName;
                }).Select(n => n.Parent).ToArray();


            // The parent of a call written as its own statement is the whole expression statement,
            // semicolon included. KeepLeadingTrivia keeps the indentation that the inserter moved
            // onto the call, so the following statement keeps its original indentation.
            var modified = tree.RemoveNodes(nodesToDelete, SyntaxRemoveOptions.KeepLeadingTrivia);

            Text = modified.ToFullString();
        }

        /// <summary>
        /// Keyed by the exact reference string, so "System.dll" and a full path to the same file
        /// are separate entries. Entries are never removed, so later calls with the same string
        /// return the first reference created.
        /// </summary>
        private static readonly Dictionary<string, MetadataReference> metadataCache = new Dictionary<string, MetadataReference>();

        public static MetadataReference GetMetadataReference(string path)
        {
            if(!metadataCache.ContainsKey(path))
            {
                metadataCache.Add(path, MetadataReference.CreateFromFile(path));
            }

            return metadataCache[path];
        }

        /// <summary>
        /// Rewrites only expression statements and local declarations. Because VisitStatement does
        /// not visit a statement's children, lambda bodies inside such a statement get no
        /// checkpoints. Other statements such as if or loops go through the base visitor, so the
        /// blocks nested in them are still reached.
        /// </summary>
        private class CheckpointInserter : CSharpSyntaxRewriter
        {
            private readonly string checkpointMethodName;

            public CheckpointInserter(string checkpointMethodName)
            {
                this.checkpointMethodName = checkpointMethodName;
            }

            public override Microsoft.CodeAnalysis.SyntaxNode VisitExpressionStatement(ExpressionStatementSyntax node)
            {
                return this.VisitStatement(node);
            }

            public override Microsoft.CodeAnalysis.SyntaxNode VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node)
            {
                return this.VisitStatement(node);
            }

            private SyntaxNode VisitStatement(StatementSyntax statement)
            {
                // Only statements directly inside braces are instrumented; in "if (x) Foo();" the
                // parent is the if statement, and putting two statements there would change what
                // the if controls.
                if(!(statement.Parent is BlockSyntax))
                {
                    return statement;
                }

                var lineSpan = statement.SyntaxTree.GetLineSpan(statement.Span);
                // The line comes from the unmodified tree and is zero-based, so a statement on the
                // first line of Text passes 1.
                var line = lineSpan.StartLinePosition.Line + 1;

                // Builds "name(line);". It takes the statement's leading trivia so that the call
                // starts at the statement's original position and indentation.
                var methodCallStatement = SyntaxFactory.ExpressionStatement(
                    SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName(checkpointMethodName))
                        .WithArgumentList(
                            SyntaxFactory.ArgumentList(
                                SyntaxFactory.Token(SyntaxKind.OpenParenToken), 
                                SyntaxFactory.SingletonSeparatedList<ArgumentSyntax>(
                                    SyntaxFactory.Argument(
                                        SyntaxFactory.LiteralExpression(
                                            SyntaxKind.NumericLiteralExpression, 
                                            SyntaxFactory.Literal(line))))
                                    , SyntaxFactory.Token(SyntaxKind.CloseParenToken))
                        )).WithSemicolonToken(SyntaxFactory.Token(SyntaxFactory.TriviaList(), SyntaxKind.SemicolonToken, SyntaxFactory.TriviaList(SyntaxFactory.SyntaxTrivia(SyntaxKind.EndOfLineTrivia, "\n")))).WithTrailingTrivia(SyntaxFactory.TriviaList(SyntaxFactory.SyntaxTrivia(SyntaxKind.WhitespaceTrivia, " ")))
                        .WithLeadingTrivia(statement.GetLeadingTrivia());

                // A block whose braces are missing tokens lets one visit return two statements,
                // and it prints without braces, so ToFullString places both directly in the
                // enclosing block.
                return SyntaxFactory.Block(
                    methodCallStatement,
                    statement.WithoutLeadingTrivia()
                ).WithOpenBraceToken(SyntaxFactory.MissingToken(SyntaxKind.OpenBraceToken))
                 .WithCloseBraceToken(SyntaxFactory.MissingToken(SyntaxKind.CloseBraceToken));
            }
        }
    }
}

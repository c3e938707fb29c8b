/*
 * Provides shared constant and no-op delegates, and a text filter that is turned into C# lambda
 * source, compiled at run time with Roslyn scripting, and evaluated against values.
 * ConvertToSourceExpression produces the source, Create builds an Expression<T> from it and
 * compiles it, and Evaluate runs the compiled delegate with the value and its ToString text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Progress;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Models;

namespace Core.Shared.Utilities.Lambdas
{
    public static class FunctionPresets
    {
        public static readonly Func<bool> Always = () => true;
        public static readonly Func<bool> NoStop = () => false;
        public static readonly Func<bool> NoCancel = () => false;
        public static readonly Func<string, bool> NoRetry = _ => false;
    }

    public static class ActionPresets<T>
    {
        public static Action<T> None { get; } = _ => { };
        public static Action<T> NOOP { get; } = _ => { };
    }

    public static class ActionPresets
    {
        public static Action None { get; } = () => { };
        public static Action NOOP { get; } = () => { };
        public static Action<ProgressDetails> NoProgress { get; } = _ => { };
    }

    public class Expression<T> : Empty
    {
        private static ILog Log { get; } = LogFactory.GetLog(typeof(Expression<T>));


        private Assembly[] AssemblyReferences { get; }
        private Func<T, string, bool> StringMatch { get; set; }

        public string RawExpression { get; }
        public string CompilableExpression { get; }
        public bool ValidExpression { get; private set; }

        /// <summary>
        /// Unquoted words and all quoted text become string arguments to the predicate, called by
        /// its declaring type's full name and method name, while ! &amp; | ( ) stay operators with
        /// &amp; and | doubled; e.g. with predicate Ns.Cls.Match, foo bar &amp; !baz becomes (x, y)
        /// =&gt; Ns.Cls.Match(x,y,"foo bar")&amp;&amp;!Ns.Cls.Match(x,y,"baz").
        /// </summary>
        public static string ConvertToSourceExpression(string rawExpression, Func<T, string, string, bool> predicate)
        {
            var compilableExpression = string.Empty;
            // Parse state: inParameter means a call's string literal is open, whitespace means its
            // last character was a space, quotedText means the scan is inside double quotes.
            var inParameter = false;
            var whitespace = false;
            var quotedText = false;

            var predicateFullMethodName = predicate.Method.DeclaringType.FullName + "." + predicate.Method.Name;

            void OpenParameter()
            {
                if (inParameter)
                    return;

                inParameter = true;
                compilableExpression += $"{predicateFullMethodName}(x,y,\"";
            }

            void CloseParameter()
            {
                if (!inParameter)
                    return;

                compilableExpression += "\")";
                inParameter = false;
            }


            #region Make Parsing simpler

            // Doubling backslashes keeps them literal inside the generated string literals.
            rawExpression = rawExpression.Replace("\\", "\\\\");

            #endregion

            foreach (var ch in rawExpression)
                switch (ch)
                {
                    case '"':
                        // Quote characters only toggle quoted mode and are not emitted; quoted
                        // text joins any open parameter, spaces and operator characters included.
                        quotedText = !quotedText; // skip '\"' 
                        break;
                    default:
                        if (quotedText)
                        {
                            OpenParameter(); // create/concat-to existing parameter (if any)
                            compilableExpression += ch;
                        }
                        else
                        {
                            switch (ch)
                            {
                                #region operator

                                case '!':
                                case '&':
                                case '(':
                                case ')':
                                case '|':
                                    whitespace = false;
                                    CloseParameter();
                                    // & and | become C#'s && and ||; quoted ones stay as text.
                                    compilableExpression += ch is '&' or '|' ? new string(ch, 2) : ch.ToString();
                                    break;

                                #endregion

                                #region Allow whitespace if there is only one, and not at the start of a parameter

                                // Outside quotes, spaces are kept only inside a parameter and a
                                // run of them collapses to one; spaces next to operators are
                                // dropped.
                                case ' ':
                                    if (inParameter
                                        && !whitespace)
                                    {
                                        compilableExpression += ch;
                                        whitespace = true;
                                    }

                                    break;

                                #endregion

                                #region Parameter(s) - Concat them all

                                // Adjacent words join the same parameter, so foo bar becomes one
                                // argument.
                                default:
                                    whitespace = false;
                                    OpenParameter(); // create/concat-to existing parameter (if any)
                                    compilableExpression += ch;
                                    break;

                                #endregion
                            }
                        }

                        break;
                }

            // Needed when no more characters are left in string
            CloseParameter();

            #region Clean-up

            // Trims a space right after a parameter's opening quote or right before its closing
            // one, e.g. the trailing space in "foo bar " left when a space precedes an operator.
            compilableExpression = compilableExpression.Replace("\" ", "\""); // Fix --> Backtrack each parameter start if any whitespace is detected
            compilableExpression = compilableExpression.Replace(" \"", "\""); // Fix --> Backtrack each parameter end if any whitespace is detected

            // Replace any empty methods
            compilableExpression = compilableExpression.Replace($"{predicateFullMethodName}(x,y,\"\")", string.Empty);

            #endregion

            // x is the value and y its text, matching the Func<T, string, bool> that
            // CompileExpression asks for; before this, a quoted lone space became Match(x,y,"")
            // after trimming and was removed entirely.
            compilableExpression = $"(x, y) => {compilableExpression}";

            return compilableExpression;
        }

        /// <summary>
        /// Compiles immediately, so the returned object's ValidExpression already tells whether
        /// compilation worked.
        /// </summary>
        public static Expression<T> Create(string rawExpression, string compilableExpression,
            params Assembly[] assemblyReference)
        {
            var expression = new Expression<T>(rawExpression, compilableExpression, assemblyReference);

            var stopwatch = Stopwatch.StartNew();

            expression.CompileExpression();

            stopwatch.Stop();

            return expression;
        }

        #region Constructors
        /// <summary>
        /// Leaves both expressions null and nothing compiled, so Evaluate always returns false.
        /// </summary>
        public Expression() { }

        public Expression(string rawExpression, string compilableExpression, Assembly[] assemblyReferences)

        {
            RawExpression = rawExpression;
            CompilableExpression = compilableExpression;
            AssemblyReferences = assemblyReferences;
        }

        #endregion

        #region Private methods
        /// <summary>
        /// An empty or null source returns here and leaves ValidExpression false.
        /// </summary>
        private void CompileExpression()
        {
            if(string.IsNullOrEmpty(CompilableExpression))
                return;

            #region

            try
            {
                var stringExtensionsAssembly = typeof(StringExtensions).Assembly;
                var assemblyReferences = AssemblyReferences ?? Array.Empty<Assembly>();

                // The StringExtensions assembly is always referenced first, then any caller
                // assemblies; a null array counts as none.
                var assemblies = new[] { stringExtensionsAssembly }.Concat(assemblyReferences);
                var scriptContext = Microsoft.CodeAnalysis.Scripting.ScriptOptions.Default.AddReferences(assemblies);

                // Evaluating the lambda source yields the delegate itself; .Result blocks until
                // compilation ends, and compile errors arrive as exceptions caught below.
                var scriptRunner = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript.EvaluateAsync<Func<T, string, bool>>(CompilableExpression, scriptContext).Result;

                this.StringMatch = scriptRunner;

                ValidExpression = true;
            }
            catch (Exception ex)
            {
                // A failure is logged and leaves ValidExpression false instead of throwing.
                Log.WriteError($"Compilation of '{CompilableExpression}' failed.{Environment.NewLine}{ex}");
                this.ValidExpression = false;
            }

            #endregion
        }
        #endregion

        #region Public Methods
        public bool Evaluate(T value)
        {
            // Short-circuits to false when compilation failed; otherwise value.ToString() supplies
            // y, so a null value throws once the expression is valid.
            return ValidExpression && this.StringMatch(value, value.ToString());
        }
        #endregion
    }
}

namespace Dormerio.Helper.PrettyException
{
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Reflection;

    /// <summary>
    /// Extension methods that turn exceptions and reflected members into short text for error
    /// reports.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Yields the exception and its nested exceptions, each paired with a depth. Because this
        /// is an iterator, the null check runs on first enumeration, not at the call. With
        /// includeCurrent false the exception itself is left out.
        /// </summary>
        public static IEnumerable<Tuple<Exception, int>> GetInnerExceptions(this Exception exception, bool includeCurrent = true)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            Stack<Tuple<Exception, int>> exceptionStack = new Stack<Tuple<Exception, int>>();
            int depth = 0;

            exceptionStack.Push(Tuple.Create(exception, depth));

            while (exceptionStack.Any())
            {
                // A stack is used, so the inner exceptions of an AggregateException come out in
                // reverse order. A parent is always yielded before its descendants.
                Tuple<Exception, int> current = exceptionStack.Pop();
                if (includeCurrent || current.Item1 != exception) { yield return current; }

                if (current.Item1 is AggregateException e)
                {
                    depth = current.Item2 + 1;
                    foreach (Exception innerException in e.InnerExceptions)
                    {
                        exceptionStack.Push(Tuple.Create(innerException, depth));
                    }
                }
                else if (current.Item1.InnerException != null)
                {
                    depth = current.Item2 + 1;
                    exceptionStack.Push(Tuple.Create(current.Item1.InnerException, depth));
                }
            }
        }

        /// <summary>
        /// One line per exception and nested exception up to <paramref name="maxDepth"/>, indented by
        /// its depth: type, message and stack trace; Descending puts the innermost first.
        /// </summary>
        public static string ToPrettyString<TException>(this TException exception, ExceptionOrder order = ExceptionOrder.Ascending, int maxDepth = int.MaxValue)
            where TException : Exception
        {
            IEnumerable<Tuple<Exception, int>> exceptions = exception.GetInnerExceptions().Where(e => e.Item2 <= maxDepth);
            if (order == ExceptionOrder.Descending) { exceptions = exceptions.Reverse(); }

            StringBuilder result = new StringBuilder();
            foreach (Tuple<Exception, int> e in exceptions)
            {
                result.AppendLine($"{new string(' ', 2 * e.Item2)}{e.Item1.GetType().FullName}: {e.Item1.Message} {e.Item1.StackTrace}");
            }
            return result.ToString();
        }

        /// <summary>
        /// Set difference that compares projected values. Like Except, it is deferred and returns
        /// each distinct projected value from first only once.
        /// </summary>
        public static IEnumerable<TArg> ExceptCompareAfterProjection<TArg, TProjection>(this IEnumerable<TArg> first, IEnumerable<TArg> second, Func<TArg, TProjection> projection)
        {
            AutoEqualityComparer<TArg, TProjection> comparer = new AutoEqualityComparer<TArg, TProjection>(projection);
            return first.Except(second, comparer);
        }

        /// <summary>
        /// Provide a shortened description of the <paramref name="method"/>.
        /// </summary>
        /// <param name="method">
        /// Method to print as a <see langword="string"/>.
        /// </param>
        public static string ToShortString(this MethodInfo method)
        {
            if (method == default(MethodInfo)) { throw new ArgumentNullException(nameof(method)); }

            IEnumerable<string> methodParameters = method.GetParameters().Select(p => p.ParameterType.ToShortString() + " " + p.Name);

            // The first non-empty entry wins. "???" covers protected internal and private
            // protected, which set none of the four flags.
            var accessibilityPrefix = new[]
            {
                method.IsPublic ? "public" : string.Empty,
                method.IsAssembly ? "internal" : string.Empty,
                method.IsPrivate ? "private" : string.Empty,
                method.IsFamily ? "protected" : string.Empty,
                "???"
            }.First(p => !string.IsNullOrEmpty(p));

            // Only the first matching modifier is kept. Abstract methods and overrides are also
            // virtual, so they show "abstract" or "override". If nothing matches, the result is
            // null and appends nothing.
            string virtualOverride = new[] { method.IsAbstract ? " abstract" : string.Empty, method.GetBaseDefinition() != method ? " override" : string.Empty, method.IsVirtual ? " virtual" : string.Empty }.FirstOrDefault(p => !string.IsNullOrEmpty(p));

            // For example, "Ns.Foo { public static int Add(int a, int b) { ... } } ".
            string result = new StringBuilder()
                .Append(method.DeclaringType?.FullName).Append(" { ")
                .Append(accessibilityPrefix).Append(method.IsStatic ? " static" : string.Empty).Append(virtualOverride).Append(method.GetCustomAttribute<AsyncStateMachineAttribute>() != null ? " async" : string.Empty)
                .Append(" ").Append(method.ReturnType.ToShortString())
                .Append(" ").Append(method.Name).Append("(").Append(string.Join(", ", methodParameters)).Append(") { ... }")
                .Append(" } ")
                .ToString();

            return result;
        }

        /// <summary>
        /// Provide a shortened description of the <paramref name="method"/>.
        /// </summary>
        /// <param name="method">
        /// Method to print as a <see langword="string"/>.
        /// </param>
        public static string ToShortString(this ConstructorInfo method)
        {
            if (method == null) { throw new ArgumentNullException(nameof(method)); }

            IEnumerable<string> methodParameters = method.GetParameters().Select(p => p.ParameterType.ToShortString() + " " + p.Name);

            string accessibilityPrefix = new[]
            {
                method.IsPublic ? "public" : string.Empty,
                method.IsAssembly ? "internal" : string.Empty,
                method.IsPrivate ? "private" : string.Empty,
                method.IsFamily ? "protected" : string.Empty,
                "???"
            }.First(p => !string.IsNullOrEmpty(p));

            string virtualOverride = new[] { method.IsAbstract ? " abstract" : string.Empty, method.IsVirtual ? " virtual" : string.Empty }.FirstOrDefault(p => !string.IsNullOrEmpty(p));

            string result = new StringBuilder()
                .Append(method.DeclaringType?.FullName ?? string.Empty).Append(" { ")
                .Append(accessibilityPrefix).Append(method.IsStatic ? " static" : string.Empty).Append(virtualOverride).Append(method.GetCustomAttribute<AsyncStateMachineAttribute>() != null ? " async" : string.Empty)
                .Append(" ").Append(method.DeclaringType?.Name ?? string.Empty)
                .Append("(").Append(string.Join(", ", methodParameters)).Append(") { ... }")
                .Append(" } ")
                .ToString();

            return result;
        }

        /// <summary>
        /// Uses the C# code generator, so keywords and generic syntax appear, such as "int" or
        /// "System.Collections.Generic.List&lt;string&gt;". A new provider is created and disposed
        /// on every call.
        /// </summary>
        public static string ToShortString(this Type type)
        {
            using var csharpCodeProvider = CodeDomProvider.CreateProvider("C#");
            var typeReferenceExpression = new CodeTypeReferenceExpression(type);

            using (var writer = new StringWriter())
            {
                csharpCodeProvider.GenerateCodeFromExpression(typeReferenceExpression, writer, new CodeGeneratorOptions());
                return writer.GetStringBuilder().ToString();
            }
        }
    }
}

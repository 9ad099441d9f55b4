// Stand-in for Excel-DNA's ExcelDna.Registration and ExcelDna.IntelliSense (not served by any registry): finds the
// [ExcelFunction] methods, wraps Task-returning ones so they run through ExcelAsyncUtil.Observe, and puts them into the
// in-memory host's function table. IntelliSense is a no-op here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using ExcelDna.Integration;

namespace ExcelDna.Registration
{
    public sealed class ExcelParameterRegistration
    {
        public ExcelArgumentAttribute ArgumentAttribute { get; set; }
        public Type ParameterType { get; set; }
        public bool HasDefaultValue { get; set; }
        public object DefaultValue { get; set; }
    }

    /// <summary>A worksheet function ready to be registered: its attribute, parameters and the delegate that runs it.</summary>
    public sealed class ExcelFunctionRegistration
    {
        public ExcelFunctionRegistration(MethodInfo method)
        {
            Method = method;
            FunctionAttribute = method.GetCustomAttribute<ExcelFunctionAttribute>() ?? new ExcelFunctionAttribute();
            if (string.IsNullOrEmpty(FunctionAttribute.Name)) FunctionAttribute.Name = method.Name;
            ParameterRegistrations = method.GetParameters().Select(p => new ExcelParameterRegistration
            {
                ArgumentAttribute = p.GetCustomAttribute<ExcelArgumentAttribute>() ?? new ExcelArgumentAttribute { Name = p.Name },
                ParameterType = p.ParameterType,
                HasDefaultValue = p.HasDefaultValue,
                DefaultValue = p.HasDefaultValue ? p.DefaultValue : null,
            }).ToList();
            ReturnType = method.ReturnType;
            Invoke = args =>
            {
                try { return method.Invoke(null, args); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            };
        }

        public MethodInfo Method { get; }
        public ExcelFunctionAttribute FunctionAttribute { get; }
        public string Name => FunctionAttribute.Name;
        public IList<ExcelParameterRegistration> ParameterRegistrations { get; }
        public Type ReturnType { get; set; }
        /// <summary>Runs the function with arguments already converted to the parameter types.</summary>
        public Func<object[], object> Invoke { get; set; }
    }

    public static class ExcelRegistration
    {
        /// <summary>The public static methods marked [ExcelFunction] in the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<ExcelFunctionRegistration> GetExcelFunctions()
        {
            var assembly = Assembly.GetCallingAssembly();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types
                .Where(t => t.IsPublic || t.IsNestedPublic)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<ExcelFunctionAttribute>() != null && !m.IsGenericMethodDefinition)
                .Select(m => new ExcelFunctionRegistration(m))
                .ToList();
        }

        /// <summary>Puts the functions into the host's function table (names case-insensitive; a later one replaces an earlier one).</summary>
        public static void RegisterFunctions(this IEnumerable<ExcelFunctionRegistration> registrations)
        {
            foreach (var r in registrations) ExcelStandIn.Engine.RegisterFunction(r);
        }
    }

    public static class AsyncRegistration
    {
        /// <summary>
        /// Wraps each function returning Task or Task&lt;T&gt;: a call goes through ExcelAsyncUtil.Observe keyed by the
        /// function name and its argument values, giving #N/A while the task runs and then its result.
        /// (Native Excel async is not modelled; nativeAsyncIfAvailable is ignored.)
        /// </summary>
        public static IEnumerable<ExcelFunctionRegistration> ProcessAsyncRegistrations(
            this IEnumerable<ExcelFunctionRegistration> registrations, bool nativeAsyncIfAvailable = false)
        {
            foreach (var r in registrations)
            {
                if (typeof(Task).IsAssignableFrom(r.ReturnType))
                {
                    var inner = r.Invoke;
                    var name = r.Name;
                    var hasResult = r.ReturnType.IsGenericType;
                    r.Invoke = args => ExcelAsyncUtil.Observe(name, args, () => new TaskObservable(() => (Task)inner(args), hasResult));
                    r.ReturnType = typeof(object);
                }
                yield return r;
            }
        }

        sealed class TaskObservable : IExcelObservable
        {
            readonly Func<Task> start;
            readonly bool hasResult;
            public TaskObservable(Func<Task> start, bool hasResult) { this.start = start; this.hasResult = hasResult; }

            public IDisposable Subscribe(IExcelObserver observer)
            {
                Task task;
                try { task = start(); }
                catch (Exception e) { observer.OnError(e); return new Nothing(); }
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted) observer.OnError(t.Exception.InnerException ?? t.Exception);
                    else if (t.IsCanceled) observer.OnError(new TaskCanceledException(t));
                    else
                    {
                        observer.OnNext(hasResult ? t.GetType().GetProperty("Result").GetValue(t) : null);
                        observer.OnCompleted();
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
                return new Nothing();
            }
        }

        sealed class Nothing : IDisposable { public void Dispose() { } }
    }
}

namespace ExcelDna.IntelliSense
{
    /// <summary>Excel-DNA's IntelliSense server shows function tips in Excel's formula bar; there is no formula bar here, so both calls do nothing.</summary>
    public static class IntelliSenseServer
    {
        public static void Install() { }
        public static void Uninstall() { }
    }
}

/*
 * Makes an entry point that registers the embedded-assembly resolver on the current AppDomain
 * before any other work, then looks up the type "PatcherUpdate.App" in the entry assembly and runs
 * its static Main through reflection. Main fails with TypeLoadException when that type is absent.
 * ExecuteInternalMain invokes the first static, non-generic Main whose return type and parameters
 * it supports, and turns its result into the process exit code.
 */
namespace Melnoro.EmbeddedAssemblies
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using Melnoro.Core;

    internal static class CLEntryPoint
    {
        private static readonly string TargetEntryPoint = "PatcherUpdate.App";

        [STAThread]
        private static int Main(string[] args)
        {
            // Setup any common stuff here, such as the resolver handling.
            AppDomain.CurrentDomain.AssemblyResolve += ResourceAssemblyResolver.OnResolveAssembly;

            // The entry assembly is the running executable; GetType returns null rather than
            // throwing when the name is not found.
            Assembly assembly = Assembly.GetEntryAssembly();
            Type t = assembly.GetType(TargetEntryPoint);
            if (t == null)
            {
                throw new TypeLoadException(string.Format("Failed to load the type: '{0}'", TargetEntryPoint));
            }

            return ExecuteInternalMain(assembly, t, args);
        }

        /// <summary>
        /// NoInlining keeps this body a separate method from Main, so it is compiled only when
        /// called, after the resolver is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ExecuteInternalMain(Assembly assembly, Type type, string[] args)
        {
            MethodInfo[] mis = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
            foreach (var mi in mis)
            {
                // Candidates are tried in the order GetMethods returns them. A Main with a
                // supported return type but other parameters falls through the try block and the
                // loop continues.
                if (mi.IsStatic && !mi.IsGenericMethod && mi.Name == "Main")
                {
                    if (mi.ReturnType == typeof(void) || mi.ReturnType == typeof(int))
                    {
                        try
                        {
                            var parms = mi.GetParameters();
                            if (parms.Length == 0)
                            {
                                if (mi.ReturnType == typeof(void))
                                {
                                    mi.Invoke(null, new object[] { });
                                    // A void Main is reported as exit code 0.
                                    return 0;
                                }

                                return (int)mi.Invoke(null, new object[] { });
                            }
                            else if (parms.Length == 1 && parms[0].ParameterType == typeof(string[]))
                            {
                                if (mi.ReturnType == typeof(void))
                                {
                                    mi.Invoke(null, new object[] { args });
                                    return 0;
                                }

                                return (int)mi.Invoke(null, new object[] { args });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions thrown inside the invoked Main arrive wrapped in
                            // TargetInvocationException; after logging, the bare throw rethrows
                            // that same object.
                            Log.WriteLine(Severity.Error, "Unhandled Exception: {0}", ex.Message);
                            Log.WriteException(ex);
                            throw;
                        }
                    }
                }
            }

            // Reached only when no Main of a supported shape exists.
            throw new MissingMethodException(string.Format("Main method could not be found for '{0}'", assembly.GetName().Name));
        }
    }
}

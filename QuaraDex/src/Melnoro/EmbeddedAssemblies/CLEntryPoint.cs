/*
 * Bootstraps the process: Main hooks the embedded-assembly resolver into the current AppDomain,
 * finds the SingleInstance type in the entry assembly by its full name and hands control to that
 * type's Main through reflection. The chosen Main's return value becomes the process exit code,
 * and a void Main is reported as 0.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Melnoro.Core;

namespace Melnoro.EmbeddedAssemblies
{
	internal static class CLEntryPoint
	{
		private static readonly string TargetEntryPoint = "Melnoro.EmbeddedAssemblies.SingleInstance";

		[STAThread]
		static int Main(string[] args)
		{
			// Attached first, so any later load of an assembly the runtime cannot find falls back
			// to the embedded archive.
			AppDomain.CurrentDomain.AssemblyResolve += ResourceAssemblyResolver.OnResolveAssembly;
			Assembly assembly = Assembly.GetEntryAssembly();
			Type type = assembly.GetType(TargetEntryPoint);
			if (type == null)
			{
				throw new TypeLoadException(string.Format("Failed to load the type: '{0}'", TargetEntryPoint));
			}
			return ExecuteInternalMain(assembly, type, args);
		}

		/// <summary>
		/// Kept out of line so the types it references, such as Log, are bound only when it is
		/// compiled, which is after the resolver is attached.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static int ExecuteInternalMain(Assembly assembly, Type type, string[] args)
		{
			// we have to do a lameish scan and invoke since the main method will often be non-public.
			MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
			foreach (MethodInfo mi in methods)
			{
				// Takes the first static, non-generic Main that returns void or int and takes
				// either no parameters or a single string[]; other overloads are skipped, and if
				// none qualifies the loop falls through to MissingMethodException.
				if (mi.IsStatic && !mi.IsGenericMethod && mi.Name == "Main")
				{
					if (mi.ReturnType == typeof(void) || mi.ReturnType == typeof(int))
					{
						try
						{
							ParameterInfo[] parms = mi.GetParameters();
							if (parms.Length == 0)
							{
								if (mi.ReturnType == typeof(void))
								{
									mi.Invoke(null, new object[0]);
									return 0;
								}
								return (int)mi.Invoke(null, new object[0]);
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
						catch (Exception e)
						{
							// Failures from the invoked Main are logged and then rethrown
							// unchanged, so the exception still propagates out of Main.
							Log.WriteLine(Melnoro.Core.Severity.Error, "Unhandled Exception: {0}", e.Message);
							Log.WriteException(e);
							throw;
						}
					}
				}
			}

			throw new MissingMethodException(string.Format("Main method could not be found for '{0}'", assembly.GetName().Name));
		}
	}
}

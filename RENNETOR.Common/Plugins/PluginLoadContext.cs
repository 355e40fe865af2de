/*
 * Loads a plugin's managed assemblies and native libraries from the paths its dependency file
 * lists. When the resolver finds nothing, returning null or IntPtr.Zero hands the request back to
 * the default context's probing.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace RENNETOR.Common.Plugins
{
	internal class PluginLoadContext : AssemblyLoadContext
	{
		private readonly AssemblyDependencyResolver _resolver;

		public PluginLoadContext(string pluginPath)
		{
			_resolver = new AssemblyDependencyResolver(pluginPath);
		}

		protected override Assembly? Load(AssemblyName assemblyName)
		{
			string? assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
			if (assemblyPath == null)
			{
				return null;
			}

			return LoadFromAssemblyPath(assemblyPath);
		}

		protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
		{
			string? libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
			if (libraryPath == null)
			{
				return IntPtr.Zero;
			}

			return LoadUnmanagedDllFromPath(libraryPath);
		}
	}
}

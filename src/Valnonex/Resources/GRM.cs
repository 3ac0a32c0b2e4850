/*
 * Looks up strings in an assembly's embedded resources, keeping one cached ResourceManager per
 * assembly, and formats them through ResHelper.
 */
namespace Valnonex.Resources
{
	using System;
	using System.Collections.Concurrent;
	using System.Reflection;
	using System.Resources;

	/// <summary>
	/// Global resource manager: reads the strings embedded in an assembly.
	/// </summary>
	public static class GRM
	{
		private static readonly ConcurrentDictionary<Assembly, ResourceManager> _managers = new ConcurrentDictionary<Assembly, ResourceManager>();

		public static string GetString(Assembly assembly, string key)
		{
			// The base name is the assembly's simple name plus ".Resources", so assembly Foo reads
			// Foo.Resources.
			return _managers.GetOrAdd(assembly, a => new ResourceManager(a.GetName().Name + ".Resources", a)).GetString(key);
		}

		public static string GetString(Type type, string key)
		{
			return GetString(type.Assembly, key);
		}

		public static ResHelper GetHelper(Type type)
		{
			return new ResHelper(type);
		}
	}

	public class ResHelper
	{
		private readonly Type _type;

		public ResHelper(Type type)
		{
			_type = type;
		}

		public string GetTypeString(string key, params object[] args)
		{
			// A missing key makes GetString return null, and string.Format then throws
			// ArgumentNullException.
			return string.Format(GRM.GetString(_type, key), args);
		}
	}
}

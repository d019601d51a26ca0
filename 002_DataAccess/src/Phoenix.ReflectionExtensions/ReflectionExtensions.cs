using System;
using System.Reflection;

namespace Phoenix.ReflectionExtensions
{
	public static class ReflectionExtensions
	{
		/// <summary>
		/// Finds a property by name, ignoring case; internal properties are found too,
		/// so that entities may keep their members internal.
		/// </summary>
		public static PropertyInfo GetPropertyEx(this Type type, string name)
		{
			return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
		}

		public static PropertyInfo[] GetPropertiesEx(this Type type)
		{
			return type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
		}

		public static Object GetValueEx(this PropertyInfo property, Object obj)
		{
			return property.GetValue(obj, null);
		}

		public static void SetValueEx(this PropertyInfo property, Object obj, Object value)
		{
			property.SetValue(obj, value, null);
		}
	}
}

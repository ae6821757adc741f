/*
 * Converts enum values to and from strings, preferring the EnumMemberAttribute value on a member
 * over its plain name. Deserialize reverses Serialize by serializing each defined value of T and
 * comparing the strings.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace ZenveVia.Common.Tools
{
	/// <summary>
	/// Serialization/deserialization for Enums for get EnumMemberAttribute (when standard enum.tostring return only string)
	/// </summary>
	public static class EnumSerializationUtil
	{
		public static string Serialize<T>(Enum value) where T : struct
		{
			var type = typeof(T);
			var name = Enum.GetName(type, value);
			// A value not defined in T has no name and is written as "0", not as its own numeric
			// value.
			if (string.IsNullOrWhiteSpace(name))
			{
				return 0.ToString();
			}

			var fieldInfo = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
			if (fieldInfo == null)
			{
				return name;
			}

			if (fieldInfo.GetCustomAttribute(typeof(EnumMemberAttribute)) is EnumMemberAttribute attribute)
			{
				return attribute.Value;
			}

			return name;
		}

		/// <summary>
		/// Matching is exact and case-sensitive; a string that matches no serialized form falls
		/// back to Enum.TryParse on names or numbers, and otherwise yields default(T).
		/// </summary>
		public static T Deserialize<T>(string value) where T : struct
		{
			foreach (var item in Enum.GetValues(typeof(T)))
			{
				if (value == Serialize<T>((Enum)item))
				{
					return (T)item;
				}
			}

			return Enum.TryParse<T>(value, out var result) ? result : default;
		}
	}
}

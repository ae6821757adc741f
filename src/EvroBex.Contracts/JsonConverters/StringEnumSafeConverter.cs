using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;

namespace EvroBex.Contracts.JsonConverters
{
	/// <summary>
	/// Safe realization of <see cref="StringEnumConverter"/>.
	/// Suppresses and logs exceptions that are thrown while string to enum conversion.
	/// </summary>
	public class StringEnumSafeConverter : StringEnumConverter
	{

		/// <summary>
		/// Checks the <see cref="JsonReader.TokenType"/> of the <see cref="JsonReader"/>,
		/// converts the enum string representation into corresponding enum value. 
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			try
			{
				return base.ReadJson(reader, objectType, existingValue, serializer);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Exception while trying to deserialize enum");
				return 0;
			}
		}

		/// <summary>
		/// Converts the <see cref="Enum"/> value to its string representation and writes the resulting string to the <see cref="JsonWriter"/>.
		/// </summary>
		/// <param name="writer">The <see cref="JsonWriter"/> to write to.</param>
		/// <param name="value">The value to serialize.</param>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			try
			{
				base.WriteJson(writer, value, serializer);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Exception while trying to serialize enum");
				writer.WriteNull();
			}
		}
	}
}

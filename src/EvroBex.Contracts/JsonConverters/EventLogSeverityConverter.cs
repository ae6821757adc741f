/*
 * Writes EventLogSeverity as its name, with "%" for Undefined, and reads names back; null, empty,
 * "%" or unknown text becomes Undefined.
 */
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Models;
using System;

namespace EvroBex.Contracts.JsonConverters
{
	public class EventLogSeverityConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (EventLogSeverity)value;
			if (val == EventLogSeverity.Undefined)
			{
				writer.WriteValue("%");
			}
			else
			{
				writer.WriteValue(val.ToString());
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			var readValue = (string)reader.Value;
			if (string.IsNullOrEmpty(readValue))
			{
				return EventLogSeverity.Undefined;
			}

			if (readValue == "%")
			{
				return EventLogSeverity.Undefined;
			}

			// This overload is case-sensitive and also accepts numeric text.
			if (Enum.TryParse(readValue, out EventLogSeverity res))
			{
				return res;
			}

			Log.Warning("Unknown enum value in EventLogSeverity: {value}", readValue);
			return EventLogSeverity.Undefined;
		}

		/// <summary>
		/// Reports that it can convert only string, not EventLogSeverity itself.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(string);
		}
	}
}

/*
 * Converts an EmsisoftScanSchedule to and from a flat JSON object whose values are all strings:
 * enums in lowercase, numbers as digit strings and booleans as "0" or "1". ReadJson walks the
 * object's tokens by hand, and WriteJson emits the same seven property names, so a written
 * schedule reads back to the same values. In both directions failures are logged instead of
 * thrown, and a failed read yields null.
 */
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Models;
using System;
using System.Reflection;

namespace EvroBex.Contracts.JsonConverters
{
	public class EmsisoftScanScheduleConverter : JsonConverter
	{
		/// <summary>
		/// Accepts any type, so this converter is only meaningful where it is applied to an
		/// EmsisoftScanSchedule member.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			return true;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			try
			{
				if (reader.TokenType != JsonToken.StartObject)
					throw new JsonSerializationException($"Can't parse {reader.TokenType}");

				var props = typeof(EmsisoftScanSchedule).GetProperties();
				var readNumber = 0;

				var res = new EmsisoftScanSchedule();

				// Reads at most as many properties as EmsisoftScanSchedule has public properties;
				// the loop also ends when the next token is not a property name, such as the
				// closing brace.
				while (reader.Read() && readNumber++ < props.Length)
				{
					if (reader.TokenType != JsonToken.PropertyName)
						break;

					var propName = reader.Value;
					// Moves on to the value token, so reader.Value then holds the scalar for this
					// property.
					if (!reader.Read())
						throw new JsonSerializationException($"Can't read a value for {propName}");

					switch (propName)
					{
						case "id":
							res.Id = reader.Value.ToString();
							break;
						case "freq":
							res.Frequency = (EmsisoftScanSchedule.ScanFrequency)Enum.Parse(
								typeof(EmsisoftScanSchedule.ScanFrequency), 
								reader.Value.ToString(),
								ignoreCase: true);
							break;
						case "scan_type":
							res.Type = (EmsisoftScanSchedule.ScanType)Enum.Parse(
								typeof(EmsisoftScanSchedule.ScanType), 
								reader.Value.ToString(),
								ignoreCase: true);
							break;
						case "week_day":
							res.WeekDay = int.Parse(reader.Value.ToString());
							break;
						case "day_hour":
							res.DayHour = int.Parse(reader.Value.ToString());
							break;
						case "quarantine":
							// Quarantine and silent arrive as integer strings: "0" gives false,
							// and any other integer such as "1" gives true.
							res.Quarantine = Convert.ToBoolean(int.Parse(reader.Value.ToString()));
							break;
						case "silent":
							res.Silent = Convert.ToBoolean(int.Parse(reader.Value.ToString()));
							break;
						default:
							break;
					}
				}

				return res;
			}
			catch (Exception ex)
			{
				// Any parse failure, including a null value or an unknown enum name, lands here,
				// and the whole schedule becomes null.
				Log.Error(ex, "Error while deserializing {emsisoftSchedule}.", nameof(EmsisoftScanSchedule));
				return null;
			}

		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			try
			{
				if (value == null)
				{
					writer.WriteNull();
					return;
				}

				// A value of any other type writes nothing at all.
				if (value is EmsisoftScanSchedule scanSchedule)
				{
					writer.WriteStartObject();

					writer.WritePropertyName("id");
					writer.WriteValue(scanSchedule.Id);

					writer.WritePropertyName("freq");
					writer.WriteValue(scanSchedule.Frequency.ToString().ToLower());

					writer.WritePropertyName("scan_type");
					writer.WriteValue(scanSchedule.Type.ToString().ToLower());

					writer.WritePropertyName("week_day");
					writer.WriteValue(scanSchedule.WeekDay.ToString());

					writer.WritePropertyName("day_hour");
					writer.WriteValue(scanSchedule.DayHour.ToString());

					writer.WritePropertyName("quarantine");
					writer.WriteValue(Convert.ToInt32(scanSchedule.Quarantine).ToString());

					writer.WritePropertyName("silent");
					writer.WriteValue(Convert.ToInt32(scanSchedule.Silent).ToString());

					writer.WriteEndObject();
					return;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error while serializing {emsisoftSchedule}.", nameof(EmsisoftScanSchedule));
			}

		}

	}
}

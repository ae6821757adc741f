/*
 * Reads and writes a WindowSettings object as {"start": ..., "end": ...} and hands each time value
 * to a MilitaryTimeConverter. A missing start makes the whole result null, while a missing or
 * unparsable end defaults to one hour after start. Failures are logged rather than thrown.
 */
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Models;
using System;

using ScheduleSettings = EvroBex.Contracts.Models.ScheduleSettings.WindowSettings;

namespace EvroBex.Contracts.JsonConverters
{
	public class WindowSettingsConverter : JsonConverter
	{
		private readonly TimeSpan defaultInterval = TimeSpan.FromHours(1);

		private readonly MilitaryTimeConverter militaryTimeConverter = new MilitaryTimeConverter();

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

				TimeSpan? start = null;
				TimeSpan? end = null;

				var readNumber = 0;

				// Reads at most two properties and stops at the first token that is not a property
				// name.
				while (reader.Read() && readNumber++ < 2)
				{
					if (reader.TokenType != JsonToken.PropertyName)
						break;

					var propName = reader.Value;
					if (!reader.Read())
						throw new JsonSerializationException($"Can't read a value for {propName}");

					// Each value is parsed as a nullable TimeSpan, and bad strings come back as
					// null instead of throwing.
					var time = (TimeSpan?)militaryTimeConverter.ReadJson(reader, typeof(TimeSpan?), null, serializer);

					switch (propName)
					{
						case "start":
							start = time;
							break;
						case "end":
							end = time;
							break;
						default:
							break;
					}
				}

				if (!start.HasValue)
				{
					throw new JsonSerializationException("The 'start' property hasn't been found");
				}

				if (!end.HasValue)
				{
					// For example, start "22:30" with no end gives an end of 23:30, while start
					// "23:30" gives a span past one day, which is later written as "00:30".
					end = start + defaultInterval;
				}

				return new ScheduleSettings { Start = start.Value, End = end.Value };
			}
			catch (JsonSerializationException ex)
			{
				Log.Warning(ex, "Exception while deserializing WindowSettings");
				return null;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Exception while deserializing WindowSettings");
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

				switch (value)
				{
					// A value of any other type produces no output.
					case ScheduleSettings windowSettings:
						writer.WriteStartObject();

						writer.WritePropertyName("start");
						militaryTimeConverter.WriteJson(writer, windowSettings.Start, serializer);

						writer.WritePropertyName("end");
						militaryTimeConverter.WriteJson(writer, windowSettings.End, serializer);

						writer.WriteEndObject();
						break;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Exception while serializing WindowSettings");
				writer.WriteNull();
			}
		}
	}
}

/*
 * Converts "H:MM" or "HH:MM" strings to TimeSpan and writes TimeSpan back as "HH:MM". Reading
 * never throws to the caller: malformed text, out-of-range values and unexpected tokens are logged
 * and give null. Writing pads hours and minutes to two digits and writes null on failure.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Text.RegularExpressions;
using EvroBex.Tools;

namespace EvroBex.Contracts.JsonConverters
{
	/// <summary>
	/// Converts military time strings (either with leading zero or not)
	/// to <see cref="TimeSpan"/> and vice versa in serialization routines.
	/// </summary>
	public class MilitaryTimeConverter : JsonConverter
	{
		/// <summary>
		/// Takes one or two hour digits and exactly two minute digits, so "7:05" and "07:05" match
		/// but "7:5" does not.
		/// </summary>
		private static readonly Regex TimeRegex = new Regex(@"^(\d{1,2}):(\d{2})$", RegexOptions.Compiled);

		public override bool CanConvert(Type objectType)
		{
			return true;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			try
			{
				// A JSON null aimed at a non-nullable target throws here, but the catch below
				// still turns it into a null result and logs a warning.
				if (reader.TokenType == JsonToken.Null)
				{
					// can't be null if type is not nullable
					if (Nullable.GetUnderlyingType(objectType) != typeof(TimeSpan))
					{
						throw new JsonSerializationException("Cannot set null to not nullable TimeSpan");
					}
					return null;
				}

				if (reader.TokenType == JsonToken.String)
				{
					var str = reader.Value.ToString();
					if (str.IsNullOrWhiteSpace())
					{
						return null;
					}

					var match = TimeRegex.Match(str);
					if (!match.Success)
					{
						Log.Warning("Cannot parse military time '{str}'", str);
						return null;
					}
					var hours = match.Groups[1].Value.ToInt32() ?? throw new FormatException();
					var minutes = match.Groups[2].Value.ToInt32() ?? throw new FormatException();

					// Allows 0:00 through 24:00 and rejects values such as "24:30" or "12:60";
					// "24:00" becomes a TimeSpan of one day.
					if (hours > 24 || (hours == 24 && minutes != 0) || minutes > 59)
					{
						throw new JsonSerializationException("Cannot parse military time, hours is greater than 24 or minutes greater than 59 '" + str + "'");
					}

					return new TimeSpan(hours: hours, minutes: minutes, seconds: 0);
				}

				throw new JsonSerializationException($"Can't parse {reader.TokenType}");
			}
			catch (JsonSerializationException ex)
			{
				Log.Warning(ex, "Exception while deserializing military time");
				return null;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Exception while deserializing military time");
				return null;
			}

		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			try
			{
				switch (value)
				{
					case null:
						writer.WriteNull();
						return;
					// A span under one day prints as HH:MM, for example 9h 5m as "09:05"; a span
					// over one day prints only its hour and minute parts, so 26 hours gives
					// "02:00".
					case TimeSpan timeSpan when timeSpan.TotalDays < 1:
						writer.WriteValue(string.Format("{0:D2}:{1:D2}", timeSpan.Hours, timeSpan.Minutes));
						return;
					case TimeSpan timeSpan when timeSpan.TotalDays > 1:
						writer.WriteValue(string.Format("{0:D2}:{1:D2}", timeSpan.Hours, timeSpan.Minutes));
						return;
					// Only a span of exactly one day reaches this case, and it prints "24:00", the
					// upper bound that ReadJson accepts.
					case TimeSpan timeSpan when timeSpan.TotalDays < 2 && timeSpan.Days == 1 && timeSpan.Hours == 0 && timeSpan.Minutes == 0://24:00
						writer.WriteValue("24:00");
						return;
				}

				throw new JsonSerializationException("Object is neither null nor TimeSpan");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Exception while serializing military time");
				writer.WriteNull();
			}
		}
	}
}

/*
 * A queued action with an id, a name and a loosely typed parameter bag; ParametersAs serializes
 * that bag back to JSON and deserializes it into a requested class.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Dynamic;

namespace EvroBex.Contracts.Models.ActionQueue
{
	public class ActionQueueRequest
	{
		[JsonProperty("id")]
		public long Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("parameters")]
		public ExpandoObject Parameters { get; set; }

		public T ParametersAs<T>()
			where T : class, new()
		{
			try
			{
				// Null parameters or any conversion error give null, because default(T) is null
				// when T is a class.
				if (Parameters == null)
				{
					Log.Debug("Got empty parameters for action `{Name}` with id `{Id}`", Name, Id);
					return default(T);
				}

				// Parameters are logged for every action except run_script.
				if (Name != ActionRequestName.RunScript)
				{
					Log.Debug("Action payload: {@parameters}", Parameters);
				}

				// The round trip through JSON lets Newtonsoft map the dynamic members onto the
				// properties of T by their JSON names.
				var parametersJson = JsonConvert.SerializeObject(Parameters);
				return JsonConvert.DeserializeObject<T>(parametersJson);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error parsing parameters of ActionResponse ({Name}, {Id}).", Name, Id);
				return default(T);
			}

		}

		public override string ToString()
		{
			return $"{Id} {Name} Parameters: {Parameters}";
		}
	}

	public static class ActionRequestName
	{
		public static string Sync => "sync";

		public static string RunScript => "run_script";

		public static string LiveChat = "live_chat";
	}
}

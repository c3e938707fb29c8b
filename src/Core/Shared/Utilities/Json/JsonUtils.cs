/*
 * Extension methods for JSON. Serialization uses one shared settings object built in the static
 * constructor, which gives indented output, enums written as names and the public-setter filter.
 * Deserialization builds its own settings on each call instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Core.Shared.Utilities.Json
{
	public static class JsonUtils
	{
		private static JsonSerializerSettings SerializeSettings { get; }

		static JsonUtils()
		{
			SerializeSettings = new JsonSerializerSettings
			{
				ContractResolver = new JsonSkipPrivateSetters()
			};
			SerializeSettings.Converters.Add(new StringEnumConverter());
		}

		public static T DeserializeFromJson<T>(this string json, bool allowMissingMembers)
		{
			// When allowMissingMembers is false, a JSON property with no matching member makes
			// Json.NET throw.
			return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings {MissingMemberHandling = allowMissingMembers ? MissingMemberHandling.Ignore : MissingMemberHandling.Error});
		}

		public static string SerializeToJson(this object value, JsonSerializerSettings settings = null)
		{
			return JsonConvert.SerializeObject(value, Formatting.Indented, settings ?? SerializeSettings);
		}

		public static bool AreJsonEqual(this object first, object second)
		{
			first.ThrowWhenNull(nameof(first));

			if (second == null)
			{
				return false;
			}

			var firstJson = first.SerializeToJson();
			var secondJson = second.SerializeToJson();

			// Equality is textual, so only members that pass the serialization filter take part;
			// two objects that differ only in private-setter state compare equal.
			return firstJson == secondJson;
		}
	}
}

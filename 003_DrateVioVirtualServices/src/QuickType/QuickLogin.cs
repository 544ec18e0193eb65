/*
 * Plain data classes mirror the JSON body of a login response, and each property is bound to its
 * JSON key by a JsonProperty attribute, so C# names can differ from the wire names. RetornoLogin
 * is the root: it holds an array of DadosCadastrais (each with an optional Menu of Item entries),
 * an object of class C with id, group, email, name, type and user name strings, and a numeric
 * success field. RetornoLogin.FromJson and the ToJson extension both go through the single
 * Converter.Settings instance, so reading and writing use the same rules.
 */
namespace QuickType
{
    using System;

    using Newtonsoft.Json;

    public class RetornoLogin
    {
        /// <summary>
        /// Parses the whole login body in one call; JSON keys with no matching attribute are
        /// ignored, and absent keys leave the property at its default (null, or 0 for Success).
        /// </summary>
        public static RetornoLogin FromJson(string json) { return JsonConvert.DeserializeObject<RetornoLogin>(json, QuickType.Converter.Settings); }

        [JsonProperty("S")]
        public DadosCadastrais[] S { get; set; }

        [JsonProperty("C")]
        public C C { get; set; }

        /// <summary>
        /// Declared as long, so the JSON value must be a number or a numeric string Json.NET can
        /// convert; a non-numeric value makes FromJson throw.
        /// </summary>
        [JsonProperty("success")]
        public long Success { get; set; }
    }

    public class DadosCadastrais
    {
        [JsonProperty("fPath")]
        public string FPath { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("autoStart")]
        public string AutoStart { get; set; }

        [JsonProperty("active")]
        public string Active { get; set; }

        [JsonProperty("bPath")]
        public string BPath { get; set; }

        [JsonProperty("hidden")]
        public string Hidden { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("iconCls")]
        public string IconCls { get; set; }

        [JsonProperty("menu")]
        public Menu Menu { get; set; }

        /// <summary>
        /// Typed as object, so Json.NET keeps whatever token arrives: a primitive for a scalar, a
        /// JObject or JArray for nested JSON, null when absent.
        /// </summary>
        [JsonProperty("modName")]
        public object ModName { get; set; }

        [JsonProperty("idx")]
        public string Idx { get; set; }

        [JsonProperty("modId")]
        public string ModId { get; set; }

        [JsonProperty("perm")]
        public string Perm { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class Menu
    {
        /// <summary>
        /// Each Item repeats most of the DadosCadastrais keys but has no nested menu of its own.
        /// </summary>
        [JsonProperty("items")]
        public Item[] Items { get; set; }
    }

    public class Item
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("idx")]
        public string Idx { get; set; }

        [JsonProperty("bPath")]
        public string BPath { get; set; }

        [JsonProperty("active")]
        public string Active { get; set; }

        [JsonProperty("fPath")]
        public string FPath { get; set; }

        [JsonProperty("iconCls")]
        public string IconCls { get; set; }

        [JsonProperty("hidden")]
        public string Hidden { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("modName")]
        public object ModName { get; set; }

        [JsonProperty("modId")]
        public string ModId { get; set; }

        [JsonProperty("perm")]
        public string Perm { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class C
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("portal_groups_id")]
        public string PortalGroupsId { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }
    }

    public static class Serialize
    {
        /// <summary>
        /// Extension counterpart of FromJson, so a parsed response can be written back with the
        /// same settings.
        /// </summary>
        public static string ToJson(this RetornoLogin self) { return JsonConvert.SerializeObject(self, QuickType.Converter.Settings); }
    }

    public class Converter
    {
        /// <summary>
        /// DateParseHandling.None keeps date-looking strings as plain strings instead of DateTime,
        /// so values such as those in the string properties round-trip unchanged.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };
    }
}

namespace Lorlara.PowerAssist.Contracts.Data.Wifi.v1.Request
{
    using System.CodeDom.Compiler;

    using System.Text.Json.Serialization;

    [GeneratedCode("app.quicktype.io", "1.0")]
    public class SetUpsNameRequest
    {
        [JsonPropertyName("upsuniqueidentifier")]
        public string UpsUniqueidentifier { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}

namespace Lorlara.PowerAssist.Contracts.Data.Wifi.v1.Request
{
    using System.CodeDom.Compiler;

    using System.Text.Json.Serialization;

    [GeneratedCode("app.quicktype.io", "1.0")]
    public class Networkcfg
    {
        [JsonPropertyName("ssid")]
        public string Ssid { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}

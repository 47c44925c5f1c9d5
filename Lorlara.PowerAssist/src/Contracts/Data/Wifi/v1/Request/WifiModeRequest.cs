namespace Lorlara.PowerAssist.Contracts.Data.Wifi.v1.Request
{
    using System.CodeDom.Compiler;

    using System.Text.Json.Serialization;

    [GeneratedCode("app.quicktype.io", "1.0")]
    public class WifiModeRequest
    {
        [JsonPropertyName("wifiMode")]
        public WifiMode WifiMode { get; set; }
    }

    [GeneratedCode("app.quicktype.io", "1.0")]
    public class WifiMode
    {
        [JsonPropertyName("AP")]
        public bool Ap { get; set; }
    }
}

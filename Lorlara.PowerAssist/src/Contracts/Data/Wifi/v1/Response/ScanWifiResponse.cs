namespace Lorlara.PowerAssist.Contracts.Data.Wifi.v1.Response
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;

    using System.Text.Json.Serialization;

    [GeneratedCode("app.quicktype.io", "1.0")]
    public class ScanWifiResponse
    {
        [JsonPropertyName("network scan")]
        public Dictionary<string, string> NetworkScan { get; set; }
    }
}

/*
 * Top-level connection settings: which SAP interface to use, plus the Service Layer and DI Server
 * settings. A new instance has Id "1", selects Service Layer, and creates both sub-settings, so
 * neither is null.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.ServiceLayer.Models;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using SAPbobsCOM;


namespace Avatax.Biz.Models
{
    public class SettingsModel
    {
        public string Id { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public AppSapInterface SapInterface { get; set; }
        public ServiceLayerSettingsModel ServiceLayer { get; set; }
        public DIServerSettingsModel DIServerSettings { get; set; }

        public SettingsModel()
        {
            Id = "1";
            SapInterface = AppSapInterface.ServiceLayer;
            this.ServiceLayer = new ServiceLayerSettingsModel();
            DIServerSettings = new DIServerSettingsModel();
        }
    }
}

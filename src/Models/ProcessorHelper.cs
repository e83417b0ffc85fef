/*
 * Plain data shapes for a JSON payload. ProcessorRoot is the top-level object that holds the
 * processor and tender lists. Each Processor carries a ProcessorSettings block of feature flags,
 * and each Tender carries a nested Deliveries record. The classes hold no logic; each property
 * binds to the JSON key of the same name unless an attribute renames it.
 */
using System.Text.Json.Serialization;

namespace BrideZa.Models
{
    public class ProcessorRoot
    {
        public List<Processor> Processors { get; set; }
        public List<Tender> Tenders { get; set; }
    }
    public class Deliveries
    {
        public int totalPounts { get; set; }
        public int capacity { get; set; }
        public double fillPercent { get; set; }
    }

    public class Processor
    {
        /// <summary>
        /// Binds the JSON key "Settings" to this lowercase property.
        /// </summary>
        [JsonPropertyName("Settings")]
        public ProcessorSettings settings { get; set; }
        public string GUID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Its elements are typed object, so each entry keeps whatever JSON value kind it had
        /// rather than being forced to a string as in TGUIDs.
        /// </summary>
        public List<object> TenderGuidsList { get; set; }
        public List<string> TGUIDs { get; set; }
        public string GroupName { get; set; }
        public bool freightVisibility { get; set; }
    }

    public class ProcessorSettings
    {
        public bool allowTenderFleetVisibility { get; set; }
        public bool allowZones { get; set; }
        public string processorPrepend { get; set; }
        public bool freightVisibility { get; set; }
        public bool allowAppFreightIntegration { get; set; }
        public bool freightRecipientUpdatesAllowed { get; set; }
        public bool allowTenderStatusCreation { get; set; }
        public bool allowAppTenderIntegration { get; set; }
        public bool allowFreightUserCreation { get; set; }
        public bool allowOneTimeFreightRecipient { get; set; }
    }

    public class Tender
    {
        public int capacity { get; set; }
        public string UserGUID { get; set; }
        public string spd { get; set; }
        public string GUID { get; set; }
        public string icon { get; set; }
        /// <summary>
        /// Typed object, so any JSON value kind is accepted. Under System.Text.Json it arrives as a
        /// JsonElement that callers must convert before use, and the same holds for lat.
        /// </summary>
        public object lng { get; set; }
        public string status { get; set; }
        public string hdg { get; set; }
        public string locationTime { get; set; }
        public string name { get; set; }
        public Deliveries deliveries { get; set; }
        public string imageURL { get; set; }
        public string mmsi { get; set; }
        public string notes { get; set; }
        public string description { get; set; }
        public object lat { get; set; }
        public bool publicLocation { get; set; }
        public string processorGUID { get; set; }
    }


}

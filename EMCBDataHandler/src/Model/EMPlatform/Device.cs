namespace EMCBDataHandler.Model.EMPlatform
{
    /// <summary>
    /// Represents a device found on the Eaton EM Platform.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// No argument checks; ToDevice passes empty strings for a missing type or SKU, but id and
        /// agentID may be null if the JSON holds null.
        /// </summary>
        public Device(string id, string agentID, string type, string sku)
        {
            ID = id;
            AgentID = agentID;
            Type = type;
            Sku = sku;
        }

        public string ID { get; }
        public string AgentID { get; }
        public string Type { get; }
        public string Sku { get; }
    }
}

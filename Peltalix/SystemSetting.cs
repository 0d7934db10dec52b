namespace Peltalix
{
    /// <summary>
    /// The settings kept in the encrypted System.Setting file.
    /// </summary>
    public class SystemSetting : BaseData
    {
        public string Phone_number { get; set; }
        public string Serial_number { get; set; }
        public string Terminal_number { get; set; }
        public string Data_path { get; set; }
        public string Server_addr { get; set; }
        public string Server_port { get; set; }
        public string Server_entry { get; set; }

        /// <summary>
        /// "http://" + address, ":" + port when a port is set, "/" + entry; read-only, so not serialised.
        /// </summary>
        public string Server_URL
        {
            get
            {
                string tPort = string.IsNullOrEmpty(Server_port) ? "" : ":" + Server_port;
                return "http://" + Server_addr + tPort + "/" + Server_entry;
            }
        }
    }
}

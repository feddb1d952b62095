namespace DORTEFEN.Entitites
{
    /// <summary>
    /// An intercom as the access server lists it. The property names are sent to the server as the
    /// list of fields to return.
    /// </summary>
    public class Device
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string ProductName { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string SoftwareVersion { get; set; }
    }
}

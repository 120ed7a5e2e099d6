namespace TALBEREL.Classes
{
    /// <summary>
    /// A client connected to the TCPServer
    /// </summary>
    public class TCPServerClient
    {
        public string Address;
        public int Port;
        public int Id;

        public TCPServerClient(string address, int port, int id)
        {
            this.Address = address;
            this.Port = port;
            this.Id = id;
        }
    }
}

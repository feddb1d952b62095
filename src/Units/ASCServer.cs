using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Units
{
    /// <summary>
    /// Represents the access control server as a unit whose status mirrors the Connected flag that
    /// other code sets. Status reads "ServerConnected" with the connected icon when the flag is
    /// true, and otherwise "ServerConnectionFailed" with the disconnected icon.
    /// </summary>
    public class ASCServer : IUnit
    {
        private string _id;

        private string _name;

        private bool _connected;

        public ASCServer(string id, string name)
        {
            _id = id;
            _name = name;
        }

        public string Id { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }

        public ACState Status
        {
            get
            {
                // Builds a new ACState on each read, keyed by the unit id.
                if (this._connected)
                    return new ACState(this._id, new[] { "ServerConnected" }, ACBuiltInIconKeys.ServerConnected, null);
                else
                    return new ACState(this._id, new[] { "ServerConnectionFailed" }, ACBuiltInIconKeys.ServerDisconnected, null);
            }
        }

        public bool Connected { get { return _connected; } set { _connected = value;}}
    }
}

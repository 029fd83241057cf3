using System;
using System.Linq;

namespace BelvaNia
{
    /// <summary>
    /// A class which holds information and functions for a single command packet;
    /// It has a type, an (optional) request field,
    /// a (mandatory) response field, general information
    /// fields such as a flag to set if the command is "ignorable"
    /// (i.e. not strictly necessary for the execution of everything)
    /// and its name, which wraps around its type.
    /// Also, there are methods to get the binary representation of
    /// the object and get an object from a binary packet.
    /// </summary>
    internal class CCTCommand
    {
        /// <summary>
        /// Type of the command, same as in the docs.
        /// </summary>
        public CCTCommandType CommandType { get; private set; }

        /// <summary>
        /// Package payload that we wish to send to this command
        /// excluding the standard header structure common for
        /// all commands but with the specific fields for this command.
        /// </summary>
        public byte[] Request { get; private set; }

        /// <summary>
        /// Response that the machine issues for this request.
        /// This is the entire response from the device,
        /// including the header.
        /// This is the primary container with the information we wish
        /// to extract from the device.
        /// </summary>
        public byte[] Response { get; set; }

        /// <summary>
        /// Some of the commands are not strictly critical to complete
        /// the executuion of a certain user request,
        /// e.g. when getting some device information,
        /// and then further checking the status of the device,
        /// the second request is critical, while the device
        /// information one is not, and should be flagged
        /// as such to make sure that if we receive a 'destructive''
        /// response to it, we will not stop working.
        /// So setting this flag to true
        /// means that commands errors will be 'swallowed'
        /// and not cause overrall command queue fail,
        /// and disable assignement of codes.
        /// </summary>
        public bool IsIgnorable { get; private set; }

        /// <summary>
        /// Human-readable (somewhat) name of the command, just wrap around the type.
        /// </summary>
        public string Name { get { return this.CommandType.ToString(); } }

        /// <summary>
        /// Initialise a command object with a type, request code and ignorable flag.
        /// Response is set later, on packet result reception.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="request"></param>
        /// <param name="ignorable"></param>
        public CCTCommand(CCTCommandType type, byte[] request = null, bool ignorable = false)
        {
            // The request array is stored as given, not copied. Changes the caller makes to it
            // later will show up in GetBytes.
            this.CommandType = type;
            this.Request = request;
            this.IsIgnorable = ignorable;
        }

        /// <summary>
        /// Get the binary packet to send, by last making sure
        /// that we concatenate the type/code and payload
        /// together into a single byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // The packet is always the command type byte followed by the request bytes. For
            // example, a 3-byte request gives a 4-byte packet with the type at index 0 and the
            // request at indexes 1 to 3.
            byte[] l_result = null;

            if (this.Request == null)
            {
                // A null request gives a one-byte packet that holds only the type. An empty
                // request array takes the other branch and gives the same single byte.
                l_result = new byte[] { (byte)this.CommandType };
            }
            else
            {
                l_result = new byte[1 + this.Request.Length];
                l_result[0] = (byte)this.CommandType;
                // The request is copied, so changing the returned packet does not change Request.
                Buffer.BlockCopy(this.Request, 0, l_result, 1, this.Request.Length);
            }

            return l_result;
        }

        /// <summary>
        /// Get request code and potential response from a result received from the device.
        /// Has a mode where no response at all is acceptable,
        /// as 'empty' packets of length 1 are a valid response format for commands
        /// that just respond with an acknowledgement and nothing more.
        /// </summary>
        /// <param name="response"></param>
        public void FromBytes(byte[] response)
        {
            // Check to make sure that we have something to do anything with
            if (response != null && response.Length > 0)
            {
                // First byte is always the command type
                this.CommandType = (CCTCommandType)response[0];
                // Check to see if we also have a payload
                if (response.Length > 1)
                {
                    // Response holds everything after the leading type byte. A 5-byte reply gives
                    // a 4-byte Response.
                    this.Response = new byte[response.Length - 1];
                    Buffer.BlockCopy(response, 1, this.Response, 0, this.Response.Length);
                }
            }
        }   // method FromBytes
    }   // class CCTCommand
}

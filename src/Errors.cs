using System;

namespace Ixledor.ServiceComms
{
    /**
     * An error shown to the user: its text, and the code printed in hex beside it.
    */
    public class Errors
    {
        public String errorText;
        public uint errorCode;
    }
}

using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security.Cryptography;



namespace Eldelin {
    /// <summary>
    /// Console entry point; all startup work is delegated to the application host.
    /// </summary>
    public class RAATServerMain {

        /// <summary>
        /// Arguments pass through unchanged.
        /// </summary>
        static public void Main(String[] args) {
            RAATServerApp.Go(args);
        }

    }

}

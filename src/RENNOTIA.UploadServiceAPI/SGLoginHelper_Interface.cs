using System;
using System.Runtime.InteropServices;

namespace RENNOTIA.UploadServiceAPI
{
    /// <summary>
    /// Interface used to allow login for SkylineGlobe.
    /// Lists public methods and properties to get information from the login.
    /// </summary>
    [Guid(GUIDS.ISGLoginHelper),
    InterfaceType(ComInterfaceType.InterfaceIsDual),
    ComVisible(true)]
    public interface ISGLoginHelper
    {
        /// <summary>
        /// Returns the cookie string for ISGUploadManager.Connect. This is a dual interface, so
        /// member order fixes the vtable slots clients bind to.
        /// </summary>
        string LoginSG(string usename, string password, string loginUrl);


        //For future implementation
        //Highly restricted Windows Auth login
        void LoginSGWinAuth(string loginUrl);


        //Login Info
        string LastError { get; set; } // error message from login
        string SGVersion { get; set; } // SG install version from login
        string ConnectedUsername { get; set; } // username for the connected cookie


    }
}

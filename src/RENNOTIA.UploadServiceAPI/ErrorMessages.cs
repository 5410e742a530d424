/*
 * Fixed user-facing texts thrown by SGLoginHelper; callers can compare an exception's Message
 * against these constants to tell which kind of failure occurred.
 */
namespace RENNOTIA.UploadServiceAPI
{
    public class ErrorMessages
    {
        public const string Credentials = "Login failed: Wrong user name or password";
        public const string Connection = "Login failed: Connection with the server could not be established";
        public const string General = "Login failed: Could not connect to SkylineGlobe server";
        public const string Authentication = "Login failed: The SSL certificate is invalid";
    }
}

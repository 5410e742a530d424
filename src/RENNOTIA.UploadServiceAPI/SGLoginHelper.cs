/*
 * Talks to a login endpoint at loginUrl + "/connectsg" by POSTing a JSON object with Cookie,
 * Username, Password and Disconnect fields. Which fields are filled decides whether the call logs
 * in, validates a cookie or ends a session. Each call resets LastError, and login and disconnect
 * also clear SGVersion and ConnectedUsername. On failure, the full exception chain goes into
 * LastError and a new Exception carrying an ErrorMessages text is thrown. Callers therefore read
 * the details from LastError, not from the thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Text.RegularExpressions;

namespace RENNOTIA.UploadServiceAPI
{
    [ComVisible(true), 
    ClassInterface(ClassInterfaceType.None), 
    ComDefaultInterface(typeof(ISGLoginHelper)), 
    Guid(GUIDS._ISGLoginHelper)]
    public class SGLoginHelper : ISGLoginHelper
    {
        public string LastError { get; set; } // error message from login
        public string SGVersion { get; set; } // SG install version from login
        public string ConnectedUsername { get; set; } // username for the connected cookie

        /// <summary>
        /// Overwritten by every request method, so it holds the URL of the most recent call.
        /// </summary>
        public string SG_LOGIN_URL = "";
        /// <summary>
        /// In milliseconds, applied as HttpWebRequest.Timeout, which bounds each request to 20
        /// seconds.
        /// </summary>
        private int REQUEST_TIMEOUT = 20000;

        public SGLoginHelper()
        {
        }

        /// <summary>
        /// Returns only the "SGAuth=value" pair taken from the Set-Cookie header; along the way
        /// SGVersion and ConnectedUsername may be filled from the response body, and every path
        /// that does not return ends in an exception.
        /// </summary>
        public string LoginSG(string username, string password, string loginUrl)
        {
            LastError = null;
            SGVersion = null;
            ConnectedUsername = null;
            SG_LOGIN_URL = loginUrl + "/connectsg";
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                JavaScriptSerializer scripting = new JavaScriptSerializer();
                // Serializes to {"Cookie":"","Username":...,"Password":...,"Disconnect":""}; an
                // empty Cookie and empty Disconnect mark the request as a credential login.
                string json = scripting.Serialize(
                    new { Cookie = "", Username = username, Password = password, Disconnect = "" }
                    );
                request = (HttpWebRequest)WebRequest.Create(SG_LOGIN_URL);
                request.Method = "POST";
                request.UserAgent = SGUploadManager.UserAgent;
                request.ContentType = "application/json";
                request.Timeout = REQUEST_TIMEOUT;
                request.KeepAlive = true;
                // Current Windows credentials are attached as well, so a server that challenges
                // for integrated authentication receives them.
                request.UseDefaultCredentials = true;
                request.Credentials = CredentialCache.DefaultNetworkCredentials;

                // The body is written and the writer closed before GetResponse; closing it
                // completes sending the JSON.
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                //get response from the post to log in
                request.CookieContainer = new CookieContainer();

                // Any non-success HTTP status raises a WebException here, which the first catch
                // maps to a message.
                response = (HttpWebResponse)request.GetResponse();

                string result = "";
                using (Stream stream = response.GetResponseStream())
                {
                    StreamReader responseReader = new StreamReader(stream, Encoding.UTF8);
                    result = responseReader.ReadToEnd();
                    if (result == null)
                        result = "";
                }
                // Searches the body text case-sensitively for "version=" followed by characters up
                // to a semicolon or space; for example, a body containing "version=7.2; x" sets
                // SGVersion to "7.2".
                Match find = Regex.Match(result, @"version[=]([^; ]+)");
                if (find.Success)
                    SGVersion = find.Groups[1].Value;

                // Same pattern but case-insensitive, so "ConnectedUserName=u1;" yields "u1".
                find = Regex.Match(result, @"connectedusername[=]([^; ]+)", RegexOptions.IgnoreCase);
                if (find.Success)
                    ConnectedUsername = find.Groups[1].Value;

                // Captures the whole pair up to the first space or semicolon; for example,
                // "SGAuth=abc123; path=/" returns "SGAuth=abc123".
                find = Regex.Match(response.Headers["Set-Cookie"], @"(SGAuth=[^ ;]+)");
                if (find.Success)
                    return find.Groups[1].Value;
                //sg login fails, either credentials bad or no connection to sg.
            }
            catch (WebException e)
            {
                // An exact type comparison, so only an AuthenticationException itself, as the
                // direct inner exception, selects the certificate message.
                if (e.InnerException != null && e.InnerException.GetType() == typeof(System.Security.Authentication.AuthenticationException))
                {
                    LastError = ParseException(e);
                    throw new Exception(ErrorMessages.Authentication);
                }
                else
                {
                    // e.Response is null when no HTTP reply arrived, for example on a name lookup
                    // or connect failure; statusCode then stays 0 and the connection message is
                    // chosen.
                    HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
                    int statusCode = 0;
                    if (errorResponse != null)
                    {
                        statusCode = (int)errorResponse.StatusCode;
                        errorResponse.Close();
                    }

                    LastError = ParseException(e);
                    // Only status 530 counts as a credentials failure; every other status,
                    // including 401, gives the connection message.
                    if (statusCode == 530)
                    {
                        throw new Exception(ErrorMessages.Credentials);
                    }
                    throw new Exception(ErrorMessages.Connection);
                }
            }
            catch (Exception e)
            {
                // Non-web failures land here; exceptions thrown inside the WebException handler
                // are not caught again by this sibling clause.
                LastError = ParseException(e);
                throw new Exception(ErrorMessages.General);
            }
            finally
            {
                // Runs on both return and throw, so the response is released on every path.
                if (response != null)
                    response.Close();
            }
            // Reached when the reply carried no SGAuth cookie; that case is reported as a general
            // failure, with LastError left null.
            throw new Exception(ErrorMessages.General);
        }

        public void LoginSGWinAuth(string loginUrl)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Sends the cookie with empty credentials and treats any non-empty reply other than
        /// "false", in any case, as valid: "False" returns false, while "true" or "ok" return true.
        /// An empty reply throws, and the general catch turns that into ErrorMessages.General.
        /// </summary>
        public bool CheckCookie(string cookie, string loginUrl)
        {
            LastError = null;
            SG_LOGIN_URL = loginUrl + "/connectsg";
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                JavaScriptSerializer scripting = new JavaScriptSerializer();
                string json = scripting.Serialize(
                    new { Cookie = cookie, Username = "", Password = "", Disconnect = "" }
                    );
                request = (HttpWebRequest)WebRequest.Create(SG_LOGIN_URL);
                request.Method = "POST";
                request.UserAgent = SGUploadManager.UserAgent;
                request.ContentType = "application/json";
                request.Timeout = REQUEST_TIMEOUT;
                request.KeepAlive = true;
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                response = (HttpWebResponse)request.GetResponse();

                //get response from the post to log in

                string result = "";
                // Decodes with Encoding.Default, the system code page on .NET Framework, whereas
                // LoginSG decodes as UTF-8.
                using (StreamReader responseReader = new StreamReader(response.GetResponseStream(), Encoding.Default))
                {
                    result = responseReader.ReadToEnd();
                }
                if (string.IsNullOrEmpty(result))
                    throw new Exception("Bad Response Text");

                //check the result to see if the cookie is valid
                return result.ToLower() != "false";
            }
            catch (WebException e)
            {
                HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
                int statusCode = 0;
                if (errorResponse != null)
                {
                    statusCode = (int)errorResponse.StatusCode;
                    errorResponse.Close();
                }

                LastError = ParseException(e);
                if (statusCode == 530)
                {
                    throw new Exception(ErrorMessages.Credentials);
                }
                throw new Exception(ErrorMessages.Connection);
            }
            catch (Exception e)
            {
                LastError = ParseException(e);
                throw new Exception(ErrorMessages.General);
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Disconnect set to "true" asks the endpoint to end the session for the given cookie. The
        /// response body is never read, so success simply means no exception was thrown.
        /// </summary>
        public void DisconnectSG(string cookie, string loginUrl)
        {
            LastError = null;
            SGVersion = null;
            ConnectedUsername = null;
            SG_LOGIN_URL = loginUrl + "/connectsg";
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                JavaScriptSerializer scripting = new JavaScriptSerializer();
                string json = scripting.Serialize(
                    new { Cookie = cookie, Username = "", Password = "", Disconnect = "true" }
                    );
                request = (HttpWebRequest)WebRequest.Create(SG_LOGIN_URL);
                request.Method = "POST";
                request.UserAgent = SGUploadManager.UserAgent;
                request.ContentType = "application/json";
                request.Timeout = REQUEST_TIMEOUT;
                request.KeepAlive = true;
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
                int statusCode = 0;
                if (errorResponse != null)
                {
                    statusCode = (int)errorResponse.StatusCode;
                    errorResponse.Close();
                }

                LastError = ParseException(e);
                if (statusCode == 530)
                {
                    throw new Exception(ErrorMessages.Credentials);
                }
                throw new Exception(ErrorMessages.Connection);
            }
            catch (Exception e)
            {
                LastError = ParseException(e);
                throw new Exception(ErrorMessages.General);
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Consolidates the message and stack trace from the specified 
        /// exception and all inner exceptions.
        /// </summary>
        public static string ParseException(Exception ex)
        {
            string message = "";
            GetExceptionMessages(ex).
                ForEach(x => message += x + "\r\n");
            // Only the outermost stack trace is appended; for example, an outer "A" wrapping "B"
            // yields "A\r\nB\r\nStack Trace: " followed by A's trace.
            message += "Stack Trace: " + ex.StackTrace;
            return message;
        }

        /// <summary>
        /// Get all exception messages.
        /// </summary>
        private static List<string> GetExceptionMessages(Exception ex)
        {
            // The recursion depth equals the length of the inner-exception chain, and messages are
            // listed outermost first.
            List<string> exceptionMessages = new List<string>();
            exceptionMessages.Add(ex.Message);
            if (ex.InnerException != null)
            {
                exceptionMessages.AddRange(GetExceptionMessages(ex.InnerException));
            }
            return exceptionMessages;
        }
    }
}

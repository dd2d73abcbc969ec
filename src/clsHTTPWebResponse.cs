/*
 * Sends an HTTP GET or POST to a URL and returns the response body as text, in two variants that
 * differ in how the body is read and what is returned on failure. Before building a request, both
 * methods set process-wide ServicePointManager state: the certificate callback and the allowed TLS
 * versions. Each call therefore overwrites whatever an earlier call set. For POST, the caller
 * packs the form body into the URL after '?'; that part is split off and written as a UTF-8
 * request body. Any other method string becomes a GET on the whole URL.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace HTTPWebResponse
{
    /// <summary>
    /// Contract for fetching a URL with a named method; both members take the same arguments and
    /// return the body text.
    /// </summary>
    public interface HTTPWebInterface
    {
        string GetHTTPResponse(string strURL, string strRequestMethod);
        string GetHTTPResponseString(string strURL, string strRequestMethod);
    }


    /// <summary>
    /// Pairs a success flag with the response text while a request is handled.
    /// </summary>
    public struct structHTTPResponse
    {
        /// <summary>
        /// True only when a non-empty body was read without an exception.
        /// </summary>
        public bool nReturnValue;
        public string strHTTPResponse;
    }

    public class clsHTTPWebResponse : HTTPWebInterface
    {

        #region HTTPWebResponse Members

        public string GetHTTPResponse(string strURL, string strRequestMethod)
        {
            structHTTPResponse objHTTPResponse = new structHTTPResponse();
            try
            {
                HttpWebRequest objWebRequest = null;

                // This is static state on ServicePointManager, so it applies to every request in
                // the process, not only this one.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(customCertificateValidation);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // The match ignores case and surrounding spaces, so " post " is sent as POST; any
                // other value, such as "PUT", falls through to a GET, and a null method throws and
                // takes the catch path.
                if (strRequestMethod.ToUpper().Trim() == "POST")
                {
                    //Url Post Scenario Check #1
                    //  1. Generic Url is   :   <request url>?<post content>
                    //  2. In this case we need to have the method type as POST, 
                    //      WebRequest Url  :   the part before '?'
                    //      Post Content    :   the part after '?'
                    //  3. Set the ContentType value as application/x-www-form-urlencoded
                    string[] words = strURL.Split('?');

                    string strWebRequestURL = string.Empty;
                    string strWebRequestContent = string.Empty;

                    strWebRequestURL = words[0];
                    if (words.Length > 1)
                    {
                        strWebRequestContent = words[1];
                    }

                    objWebRequest = (HttpWebRequest)WebRequest.Create(strWebRequestURL);
                    objWebRequest.Method = "POST";
                    objWebRequest.ContentType = "application/x-www-form-urlencoded";
                    objWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                    byte[] bytePost = Encoding.UTF8.GetBytes(strWebRequestContent);
                    // Must be set before GetRequestStream, and it counts UTF-8 bytes, not
                    // characters: "é" is one character but two bytes.
                    objWebRequest.ContentLength = bytePost.Length;
                    objWebRequest.AllowAutoRedirect = true; // This is for Search Request

                    using Stream newStream = objWebRequest.GetRequestStream();
                    newStream.Write(bytePost, 0, bytePost.Length);
                    newStream.Close();
                }
                else
                {
                    //Url Scenario Check #2
                    //  1. Url should be generated with GET as WebRMethod
                    //  2. Set the ContentType value as application/x-www-form-urlencoded
                    objWebRequest = (HttpWebRequest)WebRequest.Create(new System.Uri(strURL));
                    // The whole URL, query included, is requested and no body is written.
                    objWebRequest.Method = "GET";
                    objWebRequest.ContentType = "application/x-www-form-urlencoded";
                    objWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                }

                using HttpWebResponse objWebResponse = (HttpWebResponse)objWebRequest.GetResponse();
                // Reads at most 4096 bytes, fewer if the stream ends first; an empty body yields a
                // zero-length array.
                byte[] bytResponse = new BinaryReader(objWebResponse.GetResponseStream()).ReadBytes(4096);
                objHTTPResponse.nReturnValue = true;
                if (bytResponse.Length == 0)
                {
                    objHTTPResponse.nReturnValue = false;
                }
                // Decoded as ASCII, so any byte above 127 comes out as a '?' character.
                objHTTPResponse.strHTTPResponse = Encoding.ASCII.GetString(bytResponse);
            }
            catch (Exception wex)
            {
                // On any exception, including a null URL or method, the returned text is a fixed
                // prefix followed by the exception's full text instead of a body.
                objHTTPResponse.nReturnValue = false;
                string strWebResponse = "Error occurred while parsing the response" + wex.ToString();
                if (wex.ToString().Length < 4000)
                {
                    objHTTPResponse.strHTTPResponse = strWebResponse;
                }
                else
                {
                    objHTTPResponse.strHTTPResponse = strWebResponse;
                }
            }

            return objHTTPResponse.strHTTPResponse;
        }

        public string GetHTTPResponseString(string strURL, string strRequestMethod)
        {
            // Same request building as GetHTTPResponse, but reads the whole body as UTF-8 and
            // returns an empty string on failure.
            structHTTPResponse objHTTPResponse = new structHTTPResponse();
            try
            {
                HttpWebRequest objWebRequest = null;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(customCertificateValidation);
                // Also process-wide, so it stays set for later GetHTTPResponse calls as well.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                if (strRequestMethod.ToUpper().Trim() == "POST")
                {
                    //Url Post Scenario Check #1
                    //  1. Generic Url is   :   <request url>?<post content>
                    //  2. In this case we need to have the method type as POST, 
                    //      WebRequest Url  :   the part before '?'
                    //      Post Content    :   the part after '?'
                    //  3. Set the ContentType value as application/x-www-form-urlencoded
                    string[] words = strURL.Split('?');

                    string strWebRequestURL = string.Empty;
                    string strWebRequestContent = string.Empty;

                    strWebRequestURL = words[0];
                    if (words.Length > 1)
                    {
                        strWebRequestContent = words[1];
                    }

                    objWebRequest = (HttpWebRequest)WebRequest.Create(strWebRequestURL);
                    objWebRequest.Method = "POST";
                    objWebRequest.ContentType = "application/x-www-form-urlencoded";
                    objWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                    byte[] bytePost = Encoding.UTF8.GetBytes(strWebRequestContent);
                    objWebRequest.ContentLength = bytePost.Length;
                    objWebRequest.AllowAutoRedirect = true; // This is for Search Request

                    using Stream newStream = objWebRequest.GetRequestStream();
                    newStream.Write(bytePost, 0, bytePost.Length);
                    newStream.Close();
                }
                else
                {
                    //Url Scenario Check #2
                    //  1. Url should be generated with GET as WebRMethod
                    //  2. Set the ContentType value as application/x-www-form-urlencoded
                    objWebRequest = (HttpWebRequest)WebRequest.Create(new System.Uri(strURL));
                    objWebRequest.Method = "GET";
                    objWebRequest.ContentType = "application/x-www-form-urlencoded";
                    objWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                }

               
                using HttpWebResponse objWebResponse = (HttpWebResponse)objWebRequest.GetResponse();

                // For a success status other than 200, the field keeps its default null and null
                // is returned.
                if (objWebResponse.StatusCode == HttpStatusCode.OK)
                { 
                        Stream stream = objWebResponse.GetResponseStream();


                        // Use this if you want to read the responce as string
                        Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
                        StreamReader loResponseStream = new StreamReader(stream, enc);
                        
                        Char[] read = new Char[256];
                        // Reads in 256-character chunks until Read returns 0 at end of stream; a
                        // 600-character body is read as 256, 256 and 88.
                        int count = loResponseStream.Read(read, 0, 256);
                        string Html = "";
                        while (count > 0)
                        {
                            // Dump the 256 characters on a string and append it to the response
                            String str = new String(read, 0, count);
                            Html += str;
                            count = loResponseStream.Read(read, 0, 256);
                        }

                        objHTTPResponse.strHTTPResponse = "";
                        objHTTPResponse.nReturnValue = true;

                        // An empty body and a failed call both return "", so the text alone does
                        // not tell them apart.
                        if (Html.Length == 0)
                        {
                            objHTTPResponse.nReturnValue = false;
                        }
                        objHTTPResponse.strHTTPResponse = Html;
                    }
            }
            catch (Exception wex)
            {
                // The exception text is dropped; the caller receives only an empty string.
                objHTTPResponse.nReturnValue = false;
                if (wex.ToString().Length < 4000)
                {
                    objHTTPResponse.strHTTPResponse = "";
                }
                else
                {
                    objHTTPResponse.strHTTPResponse = "";
                }
            }

            return objHTTPResponse.strHTTPResponse;
        }

        private bool customCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            // Accepts the server certificate only when the chain, name and availability checks all
            // report no error.
            return error == SslPolicyErrors.None;
        }

        #endregion
    }
}

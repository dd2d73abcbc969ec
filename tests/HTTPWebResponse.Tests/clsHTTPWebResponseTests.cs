/*
 * Pins down the contract of clsHTTPWebResponse as seen through HTTPWebInterface. GetHTTPResponse
 * reads at most 4096 bytes as ASCII and turns failures into error text, while
 * GetHTTPResponseString reads the whole reply as UTF-8 and gives "" on failure and null on an
 * empty reply. POST sends the text after '?' as a form body, and other methods are sent as GET.
 * xUnit builds a new instance for each test, so the constructor and Dispose give every test its
 * own listener and port. The last test uses a hand-made TLS server instead of the listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using HTTPWebResponse;
using Xunit;

namespace HTTPWebResponse.Tests
{
    /// <summary>
    /// Runs each job against an HttpListener on a free loopback port that answers by path and keeps
    /// the method, Content-Type and body of the last request.
    /// </summary>
    public class clsHTTPWebResponseTests : IDisposable
    {
        /// <summary>
        /// 3003 characters; each 'é' is two UTF-8 bytes, so the body is 6000 + 3 = 6003 bytes,
        /// which is more than 4096 and longer than one read.
        /// </summary>
        private static readonly string strBigReply = new string('é', 3000) + "end";

        private readonly HTTPWebInterface objHTTPWeb = new clsHTTPWebResponse();
        private readonly HttpListener objListener = new HttpListener();
        private readonly string strBase;
        /// <summary>
        /// These three fields are written by Serve on a pool thread and read by the test after the
        /// library call has returned.
        /// </summary>
        private string strMethod;
        private string strContentType;
        private string strBody;

        public clsHTTPWebResponseTests()
        {
            // The listener must be started before Serve runs, or Serve's IsListening check would
            // fail and the loop would end at once.
            strBase = "http://127.0.0.1:" + FreePort() + "/";
            objListener.Prefixes.Add(strBase);
            objListener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            objListener.Close();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a port; the port is read, then released for
        /// HttpListener to take.
        /// </summary>
        private static int FreePort()
        {
            TcpListener objTcp = new TcpListener(IPAddress.Loopback, 0);
            objTcp.Start();
            int nPort = ((IPEndPoint)objTcp.LocalEndpoint).Port;
            objTcp.Stop();
            return nPort;
        }

        private int OpenConnections()
        {
            int nPort = new Uri(strBase).Port;
            // Counts client-side connections still established to the listener, so a result of 0
            // shows the library closed its response.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(objConnection => objConnection.RemoteEndPoint.Port == nPort && objConnection.State == TcpState.Established);
        }

        private async Task Serve()
        {
            while (objListener.IsListening)
            {
                HttpListenerContext objContext;
                try
                {
                    objContext = await objListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The request is recorded before the reply is built, so assertions see it even for
                // 404 paths.
                strMethod = objContext.Request.HttpMethod;
                strContentType = objContext.Request.ContentType;
                strBody = new StreamReader(objContext.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // Stays empty for /empty (204) and unknown paths (404), so those replies have no
                // body.
                string strReply = "";
                switch (objContext.Request.Url.AbsolutePath)
                {
                    case "/big":
                        strReply = strBigReply;
                        break;
                    case "/form":
                        strReply = "got é";
                        break;
                    case "/empty":
                        objContext.Response.StatusCode = 204;
                        break;
                    default:
                        objContext.Response.StatusCode = 404;
                        break;
                }
                byte[] bytReply = Encoding.UTF8.GetBytes(strReply);
                objContext.Response.OutputStream.Write(bytReply, 0, bytReply.Length);
                // Close sends the response and ends this exchange before the loop waits for the
                // next request.
                objContext.Response.Close();
            }
        }

        [Fact]
        public void GetHTTPResponseReadsAtMost4096BytesAsAscii()
        {
            Assert.Equal(6003, Encoding.UTF8.GetByteCount(strBigReply));
            // The first 4096 bytes are all halves of 'é', and ASCII decoding turns each byte above
            // 127 into '?', giving 4096 question marks.
            Assert.Equal(new string('?', 4096), objHTTPWeb.GetHTTPResponse(strBase + "big", "GET"));
            Assert.Equal("GET", strMethod);
            Assert.Equal(0, OpenConnections());
        }

        [Fact]
        public void GetHTTPResponsePostsTheFormAfterTheQuestionMark()
        {
            // " post " arrives as "POST", so the method is trimmed and upper-cased before use.
            objHTTPWeb.GetHTTPResponse(strBase + "form?a=1&b=é", " post ");
            Assert.Equal("POST", strMethod);
            Assert.Equal("application/x-www-form-urlencoded", strContentType);
            Assert.Equal("a=1&b=é", strBody);

            // PUT is not POST, so it is sent as GET.
            objHTTPWeb.GetHTTPResponse(strBase + "form?a=1&b=é", "PUT");
            Assert.Equal("GET", strMethod);
            // After two calls exactly one validation delegate is registered, so calls do not stack
            // handlers.
            Assert.Single(ServicePointManager.ServerCertificateValidationCallback.GetInvocationList());
        }

        [Fact]
        public void GetHTTPResponseStringReadsTheWholeReplyAsUtf8()
        {
            string strResponse = objHTTPWeb.GetHTTPResponseString(strBase + "big", "GET");
            // Decoded as UTF-8, each 'é' becomes one character again: 3000 + 3 = 3003.
            Assert.Equal(3003, strResponse.Length);
            Assert.EndsWith("ééend", strResponse);
        }

        [Fact]
        public void GetHTTPResponseStringPostsTheForm()
        {
            objHTTPWeb.GetHTTPResponseString(strBase + "form", "GET");
            Assert.Equal("got é", objHTTPWeb.GetHTTPResponseString(strBase + "form?a=1&b=é", "POST"));
            Assert.Equal("POST", strMethod);
            Assert.Equal("a=1&b=é", strBody);
            Assert.Single(ServicePointManager.ServerCertificateValidationCallback.GetInvocationList());
        }

        [Fact]
        public void FailuresGiveErrorTextEmptyTextOrNull()
        {
            string strError = objHTTPWeb.GetHTTPResponse(strBase + "missing", "GET");
            Assert.StartsWith("Error occurred while parsing the response", strError);
            Assert.Contains("404", strError);
            Assert.Equal("", objHTTPWeb.GetHTTPResponseString(strBase + "missing", "GET"));

            // A null method also ends in the error text rather than an exception.
            Assert.StartsWith("Error occurred while parsing the response", objHTTPWeb.GetHTTPResponse(strBase + "big", null));

            // 204 with no body: the string method gives null while GetHTTPResponse gives "".
            Assert.Null(objHTTPWeb.GetHTTPResponseString(strBase + "empty", "GET"));
            Assert.Equal("", objHTTPWeb.GetHTTPResponse(strBase + "empty", "GET"));
        }

        [Fact]
        public void SelfSignedCertificateIsRefused()
        {
            TcpListener objTcp = new TcpListener(IPAddress.Loopback, 0);
            objTcp.Start();
            X509Certificate2 objCertificate;
            using (RSA objKey = RSA.Create(2048))
            {
                CertificateRequest objRequest = new CertificateRequest("CN=localhost", objKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Valid from yesterday to tomorrow and named localhost, so only the untrusted
                // self-signed chain can cause refusal.
                objCertificate = objRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
            Task.Run(async () =>
            {
                while (true)
                {
                    using (TcpClient objClient = await objTcp.AcceptTcpClientAsync())
                    using (SslStream objSsl = new SslStream(objClient.GetStream()))
                    {
                        try
                        {
                            await objSsl.AuthenticateAsServerAsync(objCertificate);
                            StreamReader objReader = new StreamReader(objSsl);
                            // Header lines are skipped up to the blank line that ends the request.
                            while (!string.IsNullOrEmpty(await objReader.ReadLineAsync()))
                            {
                            }
                            byte[] bytReply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                            await objSsl.WriteAsync(bytReply);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
            string strURL = "https://localhost:" + ((IPEndPoint)objTcp.LocalEndpoint).Port + "/";

            // The refused handshake surfaces as the error text from GetHTTPResponse and "" from
            // GetHTTPResponseString.
            Assert.StartsWith("Error occurred while parsing the response", objHTTPWeb.GetHTTPResponse(strURL, "GET"));
            Assert.Equal("", objHTTPWeb.GetHTTPResponseString(strURL, "GET"));
            // Stopping the listener makes the pending accept throw, which ends the background
            // loop.
            objTcp.Stop();
        }
    }
}

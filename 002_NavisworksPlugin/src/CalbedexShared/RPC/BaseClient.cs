using Calbedex.Shared.Xml;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CalbedexShared.RPC
{
    /// <summary>
    /// Sends commands as XML by HTTP POST to a service and reads its reply:
    /// &lt;Reply result="0"&gt;&lt;Response&gt;&lt;Value&gt;...&lt;/Value&gt;&lt;/Response&gt;&lt;/Reply&gt;,
    /// or another result code with an &lt;Error&gt; message, which is raised as a ServerException.
    /// </summary>
    public partial class BaseClient
    {
        public const int ResultOK = 0;
        public const int ResultUnknownAuthentication = 2;
        public const int ResultInvalidInput = 3;
        public const int ResultInvalidUserInput = 4;

        protected readonly string serviceurl;
        protected readonly Serializer serializer = new Serializer();

        public int TimeoutMilis { get; set; } = 60 * 1000;

        public BaseClient(string serviceurl)
        {
            this.serviceurl = serviceurl;
        }

        protected XElement SendCommandXml(CommandBuilder command)
        {
            string reply;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(serviceurl);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Timeout = request.ReadWriteTimeout = TimeoutMilis;
                request.ServicePoint.Expect100Continue = false;
                var body = Encoding.UTF8.GetBytes(command.Xml.ToString(SaveOptions.DisableFormatting));
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = request.GetResponse())
                    reply = Read(response);
            }
            catch (WebException e) when (e.Response != null)
            {
                reply = Read(e.Response);
            }
            catch (Exception e) when (e is WebException || e is IOException)
            {
                throw new NetworkException(serviceurl + ": " + e.Message, e);
            }

            XElement root;
            try
            {
                root = XDocument.Parse(reply, LoadOptions.PreserveWhitespace).Root;
            }
            catch (XmlException e)
            {
                throw new ProtocolException(serviceurl + " did not answer with XML: " + e.Message, e);
            }
            if (root.Name != "Reply" || !int.TryParse((string)root.Attribute("result"), out int code))
                throw new ProtocolException(serviceurl + " answered with an unknown reply <" + root.Name + ">.", null);
            if (code != ResultOK)
                throw CreateServerException(code, (string)root.Element("Error") ?? "Error " + code);
            return root;
        }

        static string Read(WebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Turns a refusal of the service into the exception the callers catch.</summary>
        protected virtual ServerException CreateServerException(int resultCode, string message)
        {
            return new ServerException(resultCode, message);
        }

        public class ProtocolException : Exception
        {
            public ProtocolException(string message, Exception inner) : base(message, inner) { }
        }

        public class NetworkException : Exception
        {
            public NetworkException(string message, Exception inner) : base(message, inner) { }
        }

        public class ServerException : Exception
        {
            public int ResultCode { get; }

            public ServerException(int resultCode, string message) : base(message)
            {
                ResultCode = resultCode;
            }
        }
    }
}

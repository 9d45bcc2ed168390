// Small working replacement of the vendor's services CAD.aspx, binaryupload.aspx and BoxCADService.aspx: the listener and the protocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace CalbedexServer
{
    /// <summary>A refused command: the reply carries the result code and message.</summary>
    public class Fault : Exception
    {
        public readonly int Code;
        public Fault(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// Answers commands &lt;Command name="..." version="..."&gt;&lt;argument&gt;...&lt;/argument&gt;&lt;/Command&gt; posted to
    /// http://127.0.0.1:port/.../CAD.aspx, binaryupload.aspx and BoxCADService.aspx with
    /// &lt;Reply result="0"&gt;&lt;Response&gt;&lt;Value&gt;...&lt;/Value&gt;&lt;/Response&gt;&lt;/Reply&gt; or a result code and &lt;Error&gt;.
    /// The state is the seed's XML tree, kept in memory; uploaded files go to the data folder.
    /// </summary>
    public partial class Server : IDisposable
    {
        public const int ServerError = 1, UnknownAuthentication = 2, InvalidInput = 3, InvalidUserInput = 4;

        readonly HttpListener listener = new HttpListener();
        public XElement Data { get; }
        public string Folder { get; }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CalbedexServer.exe <port> <data folder> [seed.xml]");
                Environment.Exit(2);
            }
            using (new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/CAD.aspx, binaryupload.aspx, BoxCADService.aspx");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Seeds from seedFile, else the folder's seed.xml, else the seed.xml beside the program, and starts listening.</summary>
        public Server(int port, string folder, string seedFile = null)
        {
            Folder = Directory.CreateDirectory(folder).FullName;
            if (seedFile == null)
                seedFile = File.Exists(Path.Combine(Folder, "seed.xml")) ? Path.Combine(Folder, "seed.xml") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml");
            Data = XDocument.Load(seedFile).Root;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        void Handle(HttpListenerContext context)
        {
            Func<string, Args, XElement> service;
            switch (context.Request.Url.Segments.Last().ToLowerInvariant())
            {
                case "cad.aspx": service = Cad; break;
                case "binaryupload.aspx": service = Binary; break;
                case "boxcadservice.aspx": service = Box; break;
                default: Send(context, 404, "text/plain", "Not found"); return;
            }
            XElement reply;
            int status = 200;
            try
            {
                var command = XDocument.Load(context.Request.InputStream).Root;
                lock (Data)
                    reply = new XElement("Reply", new XAttribute("result", 0), new XElement("Response", service((string)command.Attribute("name"), new Args(command))));
            }
            catch (Fault f) { reply = Error(f.Code, f.Message); }
            catch (XmlException e) { reply = Error(InvalidInput, e.Message); }
            catch (Exception e) { status = 500; reply = Error(ServerError, e.Message); }
            Send(context, status, "text/xml; charset=utf-8", reply.ToString(SaveOptions.DisableFormatting));
        }

        static XElement Error(int code, string message) => new XElement("Reply", new XAttribute("result", code), new XElement("Error", message));

        static void Send(HttpListenerContext context, int status, string type, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The arguments of a command; a missing or malformed one is refused as invalid input.</summary>
        public class Args
        {
            readonly XElement command;
            public Args(XElement command) { this.command = command; }

            public XElement Element(string name) => Present(command.Elements(name).LastOrDefault());
            public string Str(string name) => Element(name)?.Value;
            public IEnumerable<XElement> Items(string name) => Element(name)?.Elements("Item") ?? Enumerable.Empty<XElement>();
            public int Int(string name) => Parse(Str(name), name, XmlConvert.ToInt32);
            public int? OptInt(string name) => Str(name) == null ? (int?)null : Int(name);
            public long Long(string name) => Parse(Str(name), name, XmlConvert.ToInt64);
            public byte[] Bytes(string name) => Parse(Str(name), name, Convert.FromBase64String);
        }

        static XElement Present(XElement e) => e == null || (string)e.Attribute("nil") == "true" ? null : e;

        internal static T Parse<T>(string text, string name, Func<string, T> parse)
        {
            if (text == null)
                throw new Fault(InvalidInput, "Argument " + name + " is missing.");
            try { return parse(text); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { throw new Fault(InvalidInput, "Argument " + name + " is not valid."); }
        }

        // Reading the state and the arguments' objects
        static int Id(XElement e) => (int)e.Attribute("id");
        static string Attr(XElement e, string name) => (string)e?.Attribute(name);
        static string[] Split(XElement e, string name) => (Attr(e, name) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        static string Text(XElement parent, string child) => Present(Present(parent)?.Element(child))?.Value;
        static int Num(XElement parent, string child) => Parse(Text(parent, child) ?? "0", child, XmlConvert.ToInt32);
        int NextId(string element) => Data.Descendants(element).Select(Id).DefaultIfEmpty(0).Max() + 1;

        // Writing replies in the client's format: one element per member, "Item" per list entry, nil="true" for null
        static XElement X(string name, object value) => value == null ? new XElement(name, new XAttribute("nil", "true")) : new XElement(name, value);
        static XElement Value(params object[] content) => new XElement("Value", content);
        static XElement Item(params object[] content) => new XElement("Item", content);

        static XElement Entry(string name, params object[] attributes)
        {
            var e = new XElement(name);
            for (int i = 0; i < attributes.Length; i += 2)
                e.SetAttributeValue((string)attributes[i], attributes[i + 1]);
            return e;
        }

        XElement User(Args a) => Data.Elements("User").FirstOrDefault(u => a.Str("auth") != null && Attr(u, "auth") == a.Str("auth"))
            ?? throw new Fault(UnknownAuthentication, "Unknown authentication.");

        IEnumerable<XElement> Sites(XElement user) => Data.Elements("Site").Where(s => Split(s, "users").Contains(Attr(user, "id")));
    }
}

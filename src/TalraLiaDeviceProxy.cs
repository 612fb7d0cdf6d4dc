/*
 * Streams tag and reader updates from a remote service over HTTP and turns them into RFID device
 * events for the hosting framework. SetupConnection starts one background thread that runs
 * processConnection with no event collection. That thread keeps requesting a fixed XML tag-updates
 * path on host:port, parses each response, and raises tag read, tag lost, reader and
 * connection-state notifications. SendMessage answers framework commands from profiles held in
 * memory; for GetTagsCommand it runs processConnection once on the caller's thread, collecting
 * reads instead of raising them. The thread and callers share conn_alive, connect, sources and the
 * profile dictionaries.
 */
using System;
using System.Collections.Generic;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Utilities;
using Microsoft.SensorServices.Rfid.Management;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using System.Threading;

namespace TalraLia
{
    /// <summary>
    /// Device proxy whose connection state is shared between the caller's threads and the single
    /// background thread started by SetupConnection.
    /// </summary>
    internal class TalraLiaDeviceProxy : PhysicalDeviceProxy
    {
        /// <summary>
        /// Raw event ids paired with display names below; sendReaderMessage picks one of the three
        /// reader types and handleTagLostEvent uses the tag-lost type.
        /// </summary>
        public static int TAGLOSTEVENT = 1073741923;
        public static int READERCREATEEVENT = 1073741924;
        public static int READERUPDATEEVENT = 1073741925;
        public static int READERDELETEEVENT = 1073741926;

        /// <summary>
        /// Static, so every proxy instance hands out the same EventType objects.
        /// </summary>
        public static EventType TAGLOSTEVENTTYPE = new EventType(TAGLOSTEVENT, "Tag Lost");
        public static EventType READERCREATEEVENTTYPE = new EventType(READERCREATEEVENT, "Reader Create");
        public static EventType READERUPDATEEVENTTYPE = new EventType(READERUPDATEEVENT, "Reader Update");
        public static EventType READERDELETEEVENTTYPE = new EventType(READERDELETEEVENT, "Reader Delete");

        private ILogger logger;
        /// <summary>
        /// Background streaming thread; null means none is running. handleConnection clears it on
        /// exit, and SetupConnection starts a new thread only while it is null.
        /// </summary>
        private Thread cthread = null;
        /// <summary>
        /// Set true by the streaming loop when the first XML node of a response is read, and false
        /// on a caught network, IO or XML error or on close. IsConnectionAlive and most commands in
        /// SendMessage check it.
        /// </summary>
        private bool conn_alive = false;
        /// <summary>
        /// Defaults kept only when the transport settings are not TCP settings; the constructor
        /// otherwise takes host and port from them.
        /// </summary>
        private string host = "localhost";
        private int port = 6580;
        /// <summary>
        /// Filled in by SetupConnection and wrapped in a Basic credential when processConnection
        /// starts.
        /// </summary>
        private string userid;
        private string pwd;
        /// <summary>
        /// Device-level profile, built lazily by GetDevicePropertyProfile or replaced wholesale by
        /// ApplyPropertyProfileCommand with a null source name.
        /// </summary>
        private PropertyProfile devprof = null;
        /// <summary>
        /// Names of every location zone seen in tag updates. It only grows, and the Contains check
        /// in sendTagMessage keeps names unique.
        /// </summary>
        private Collection<string> sources = new Collection<string>();
        /// <summary>
        /// Per-source profiles, created on demand by GetSourcePropertyProfile or set by
        /// ApplyPropertyProfileCommand.
        /// </summary>
        private Dictionary<string, PropertyProfile> sourceprops = new Dictionary<string, PropertyProfile>();
        /// <summary>
        /// Handshake used by SetupConnection. It is non-null only while that method waits, and
        /// whichever finally block runs first sets it and nulls it, so the wait is released once.
        /// </summary>
        private AutoResetEvent connect = null;

        //Setup event handlers
        private EventHandler<ResponseEventArgs> cmdResponseHandler;
        private EventHandler<NotificationEventArgs> notificationHandler;

        //Internal variables
        private DeviceInformation info;
        private ConnectionInformation connInfo;

        /// <summary>
        /// Keeps the connection data and logger, resolves host and port, and builds the device
        /// identity. No network activity happens until SetupConnection.
        /// </summary>
        internal TalraLiaDeviceProxy(ConnectionInformation connectionInformation, ILogger log)
        {
            connInfo = connectionInformation;
            logger = log;

            host = "localhost";
            port = 6580;
            conn_alive = false;

            // Only TCP settings change the endpoint; any other transport leaves localhost:6580.
            if (connInfo.TransportSettings is TcpTransportSettings)
            {
                TcpTransportSettings cinfo = (TcpTransportSettings)connInfo.TransportSettings;

                host = cinfo.Host;
                port = cinfo.Port;

            }
                // The device id is "host:port", e.g. "localhost:6580" with the defaults. The
                // raise* helpers prefix each message with it.
                info = new DeviceInformation(host + ":" + port, connInfo, null);
            // Seeded so GetSources reports one source before any update arrives. It is also the
            // zone name sendTagMessage falls back to.
            sources.Add("no-match");
        }

        /// <summary>
        /// Entry point of the background thread. It runs processConnection in streaming mode until
        /// that returns, then clears cthread so a later SetupConnection can start a fresh thread.
        /// </summary>
        private void handleConnection()
        {
            processConnection(null);

            cthread = null;
        }

        /// <summary>
        /// Runs in two modes. With evts null it streams: it loops over requests, raises
        /// connection-state events, delivers tag and reader notifications, and reconnects after
        /// errors. With a collection it makes one request, adds tag reads to evts, skips lost and
        /// reader events, and raises no state events. Returns true when the last attempt failed.
        /// </summary>
        private bool processConnection(Collection<TagReadEvent> evts)
        {
            bool retry = false;

            HttpWebResponse response = null;
            Stream istream = null;

            try
            {
                // One cookie container carries the server session across repeated requests. The
                // streaming error path replaces it so the next connection starts a new session.
                CookieContainer cInitCookies = new CookieContainer();
                String url = "http://" + host + ":" + port + "/solrilin_zonemgr/zonemgr/api/tagupdates.xml";
                NetworkCredential myNetworkCredential = new NetworkCredential(userid, pwd);
                CredentialCache myCredentialCache = new CredentialCache();

                myCredentialCache.Add(new Uri(url), "Basic", myNetworkCredential);

                // The first request of a connection adds _init=true, and later ones ask only for a
                // full update. The streaming error path resets this so each reconnect starts with
                // _init=true again.
                bool firsttime = true;
                // In snapshot mode the loop runs once. In streaming mode a response that ends
                // normally just leads to the next request. The loop has no normal exit there: it
                // ends when a ThreadInterruptedException or an uncaught exception leaves it.
                for (bool reconnect = true; reconnect; )
                {
                    HttpWebRequest myHttpWebRequest = null;
                    XmlTextReader xreader = null;
                    try
                    {
                        if (firsttime)
                        {
                            myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url + "?_init=true&_fullupd=true");
                            firsttime = false;
                        }
                        else
                        {
                            myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url + "?_fullupd=true");
                        }

                        myHttpWebRequest.CookieContainer = cInitCookies;
                        myHttpWebRequest.Credentials = myCredentialCache;

                        // GetResponse throws WebException for error statuses. The check below
                        // sends any other non-200 status into the same catch and retry path.
                        response = (HttpWebResponse)myHttpWebRequest.GetResponse();
                        response.Cookies = myHttpWebRequest.CookieContainer.GetCookies(myHttpWebRequest.RequestUri);

                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new WebException();
                        }

                        istream = response.GetResponseStream();
                        xreader = new XmlTextReader(istream);
                        // A null resolver stops the reader from fetching external DTDs or entities
                        // named in the response.
                        xreader.XmlResolver = null;

                        // attribs holds attrib values found outside any tag or reader element,
                        // such as eventtype. tagattribs holds those inside a tag or reader. Both
                        // are cleared at the end of each update-event.
                        Dictionary<string, string> attribs = new Dictionary<string, string>();
                        Dictionary<string, string> tagattribs = new Dictionary<string, string>();

                        // The context flags decide which dictionary the next attrib value goes to.
                        // tagid and readerid stay set past their element's end until the enclosing
                        // update-event closes.
                        bool tagcontext = false;
                        bool readercontext = false;
                        string attrname = null;
                        string tagid = null;
                        string readerid = null;

                        while (xreader.Read())
                        {
                            // Flips only on the first node after conn_alive was false. A later
                            // request on a healthy connection raises nothing, while the first read
                            // after an error raises "established" again.
                            if (evts == null && !conn_alive)
                            {
                                conn_alive = true;
                                raiseDeviceCommNormalEvent("communications established");
                            }
                            switch (xreader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    // The id attribute of a tag element names the tag that the
                                    // enclosing update-event will report.
                                    if (xreader.Name.Equals("tag"))
                                    { // Start tag context
                                        tagcontext = true;
                                        while (xreader.MoveToNextAttribute())
                                        {
                                            if (xreader.Name.Equals("id"))
                                                tagid = xreader.Value;
                                        }
                                    }
                                    else if (xreader.Name.Equals("reader"))
                                    { // Start reader context
                                        readercontext = true;
                                        while (xreader.MoveToNextAttribute())
                                        {
                                            if (xreader.Name.Equals("id"))
                                                readerid = xreader.Value;
                                        }
                                    }
                                    else if (xreader.Name.Equals("attrib"))
                                    {  // Capture attribute name for next text element
                                        while (xreader.MoveToNextAttribute())
                                        {
                                            if (xreader.Name.Equals("id"))
                                                attrname = xreader.Value;
                                        }
                                    }
                                    break;
                                case XmlNodeType.Text:
                                    // Text is stored only while an attrib name is pending. The
                                    // name is cleared after the first text node, so later text is
                                    // ignored. For example, a tag's attrib with id "locationzone"
                                    // and text "Dock 1" yields tagattribs["locationzone"] = "Dock
                                    // 1".
                                    if (attrname != null)
                                    {
                                        if (tagcontext || readercontext)
                                            tagattribs[attrname] = xreader.Value;
                                        else
                                            attribs[attrname] = xreader.Value;
                                        attrname = null;
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    if (xreader.Name.Equals("tag"))
                                    {
                                        tagcontext = false;
                                    }
                                    else if (xreader.Name.Equals("reader"))
                                    {
                                        readercontext = false;
                                    }
                                    else if (xreader.Name.Equals("attrib"))
                                    {
                                        attrname = null;
                                    }
                                    else if (xreader.Name.Equals("update-event"))
                                    {
                                        string evtype = null;

                                        attribs.TryGetValue("eventtype", out evtype);
                                        if (evtype != null && (evtype.Equals("create") || evtype.Equals("update")) && tagid != null)
                                        {
                                            sendTagMessage(tagid, tagattribs, false, evts);
                                        }
                                        else if (evtype != null && evtype.Equals("delete") && tagid != null)
                                        {
                                            sendTagMessage(tagid, tagattribs, true, evts);
                                        }
                                        else if (evtype != null && readerid != null && evts == null)
                                        {
                                            sendReaderMessage(readerid, tagattribs, evtype);
                                        }

                                        // Per-event state is reset so ids and attributes from one
                                        // update-event never carry into the next.
                                        tagid = null;
                                        readerid = null;
                                        attribs.Clear();
                                        tagattribs.Clear();
                                    }
                                    break;
                            }
                        }
                        // Reaching the end of the response without a caught exception counts as
                        // success for the return value.
                        retry = false;
                    }
                    catch (Exception ex) when (ex is WebException || ex is SocketException || ex is IOException || ex is XmlException)
                    {
                        // Streaming mode reports "connection lost" only on a transition from
                        // connected. It waits five seconds, then reconnects with _init and an
                        // empty cookie container. Snapshot mode returns at once with retry true.
                        if (evts == null)
                        {
                            if (conn_alive)
                            {
                                raiseDeviceCommErrorEvent("connection lost - attempting to reconnect");
                            }
                            conn_alive = false;
                            Thread.Sleep(5000);
                            firsttime = true;
                            cInitCookies = new CookieContainer();
                        }
                        retry = true;
                    }
                    finally
                    {
                        if (xreader != null)
                        {
                            xreader.Close();
                            xreader = null;
                        }
                        if (istream != null)
                        {
                            istream.Close();
                            istream = null;
                        }
                        if (response != null)
                        {
                            response.Close();
                            response = null;
                        }
                        myHttpWebRequest = null;
                        if (connect != null)
                        {
                            connect.Set();
                            connect = null;
                        }
                    }

                    // If this is a get tags command, we're done
                    if (evts != null)
                        reconnect = false;
                }
            }
            catch (ThreadInterruptedException)
            {
            }
            finally
            {
                // On the streaming thread's exit this reports "connection closed" if it was
                // connected. It also frees SetupConnection if no attempt had signalled it yet.
                if (evts == null)
                {
                    if (conn_alive)
                    {
                        raiseDeviceClosedEvent("connection closed");
                    }
                    conn_alive = false;
                    if (connect != null)
                    {
                        connect.Set();
                        connect = null;
                    }
                }
            }

            // In streaming mode this is reached only on exit, and handleConnection ignores it.
            // GetTagsCommand uses it to choose between the error response and the tag list.
            return retry;
        }

        /// <summary>
        /// Packs the tag id into bytes, resolves its zone, records the zone as a source, and
        /// dispatches. A read goes to handleTagReadEvent, which either collects or notifies. A loss
        /// becomes a tag-lost notification only in streaming mode, so a snapshot holds only present
        /// tags. Each character yields at most one byte, so buf never overflows.
        /// </summary>
        private void sendTagMessage(string tagid, Dictionary<string,string> attribs, bool lost, Collection<TagReadEvent> evts)
        {
            byte[] buf = new byte[tagid.Length];
            int bpos = 0;
            int nval = 0;
            int nlen = 0;

            // Digits are packed two per byte as nibbles, and other characters are copied as their
            // char value. For example, "12A3" gives 0x12 from "12", 0x41 from 'A', and 0x03 from
            // the lone trailing '3', so bpos ends at 3.
            for (int i = 0; i < tagid.Length; i++)
            {
                if (tagid[i] >= '0' && tagid[i] <= '9')
                {
                    nval = (nval << 4) + (tagid[i] - '0');
                    nlen++;
                    // A digit left without a pair, at the end of its run, keeps its own byte.
                    if (nlen > 1 || i + 1 == tagid.Length || tagid[i + 1] < '0' || tagid[i + 1] > '9')
                    {
                        buf[bpos] = (byte)nval;
                        nval = 0;
                        nlen = 0;
                        bpos++;
                    }
                }
                else
                {
                    buf[bpos] = (byte)tagid[i];
                    bpos++;
                }
            }

            // Trims the buffer to the bytes actually written.
            byte[] b = new byte[bpos];
            for (int i = 0; i < bpos; i++)
                b[i] = buf[i];

            string loczone = "";

            // TryGetValue sets loczone to null when the key is absent, which the next check maps
            // to "no-match" along with an empty value.
            attribs.TryGetValue("locationzone", out loczone);

            if (loczone == null || loczone.Length < 1)
                loczone = "no-match";

            // New zone names are appended so GetSources and GetSourcePropertyProfile can report
            // them.
            if (!sources.Contains(loczone))
                sources.Add(loczone);

            if (lost)
            {
                if (evts == null)
                {
                    handleTagLostEvent(info.DeviceId, b, loczone, DateTime.Now, attribs, tagid);
                }
            }
            else
            {
                handleTagReadEvent(null, b, loczone, DateTime.Now, attribs, evts, tagid);
            }
        }

        /// <summary>
        /// Builds a vendor-defined reader notification. The reader's attributes plus "readerid"
        /// become its vendor data, and its source is the reader id. "create" and "delete" pick
        /// their own types; any other event type, including "update", becomes a ReaderUpdateEvent.
        /// </summary>
        private void sendReaderMessage(string rdrid, Dictionary<string, string> attribs, string evttype)
        {
            // Create and fire notification events
            VendorSpecificInformation vsInfo = new VendorSpecificInformation();
            foreach (KeyValuePair<string,string> e in attribs) {
                vsInfo.Add(e.Key, e.Value);
            }
            vsInfo.Add("readerid", rdrid);

            string name = "ReaderUpdateEvent";
            EventType eventtype = TalraLiaDeviceProxy.READERUPDATEEVENTTYPE;
            if (evttype.Equals("create"))
            {
                name = "ReaderCreateEvent";
                eventtype = TalraLiaDeviceProxy.READERCREATEEVENTTYPE;
            }
            else if (evttype.Equals("delete"))
            {
                name = "ReaderDeleteEvent";
                eventtype = TalraLiaDeviceProxy.READERDELETEEVENTTYPE;
            }

            VendorDefinedEvent vdeEvent = new VendorDefinedEvent(name, eventtype, vsInfo);
            vdeEvent.Time = DateTime.Now;
            vdeEvent.Source = rdrid;
            vdeEvent.DeviceName = null;

            Notification dnotification = new Notification(vdeEvent);

            NotificationEventArgs eventargs = new NotificationEventArgs(dnotification);
            // With no subscriber the event is dropped.
            if (notificationHandler != null)
            {
                notificationHandler(this, eventargs);
            }
        }

        /// This method sets up the connection with the reader device.
        /// <param name="authInfo">Information used to authenticate on the device.</param>
        /// <exception cref="Microsoft.SensorServices.Rfid.Dspi.ConnectionFailedException">If the provider cannot establish a connection to the device, this exception is thrown.</exception>
        public override void SetupConnection(AuthenticationInformation authInfo)
        {

            // Stores credentials, starts the streaming thread if none runs, and blocks until its
            // first request attempt ends. It throws when that attempt did not leave the connection
            // alive.
            UserNameAuthenticationInformation unameinfo = null;

            userid = "";
            pwd = "";

            // A null authInfo means empty credentials. Any type other than user-name info is
            // rejected before a thread starts.
            if (authInfo != null && authInfo is UserNameAuthenticationInformation)
            {
                unameinfo = authInfo as UserNameAuthenticationInformation;
                userid = unameinfo.UserName;

                if (unameinfo.Password != null)
                {
                    // The SecureString is copied through unmanaged memory, which is zeroed and
                    // freed in the finally even if the copy throws. The result ends up in the pwd
                    // string.
                    Char[] buf = new Char[unameinfo.Password.Length];
                    IntPtr pstr = IntPtr.Zero;

                    try
                    {
                        pstr = Marshal.SecureStringToCoTaskMemUnicode(unameinfo.Password);
                        Marshal.Copy(pstr, buf, 0, buf.Length);
                    }
                    finally
                    {
                        Marshal.ZeroFreeCoTaskMemUnicode(pstr);
                    }

                    pwd = new String(buf);
                }
            }
            else if (authInfo != null)
            {
                throw new ConnectionFailedException("Unsupported Authentication Information");
            }

            // With a thread already running, only the stored credentials change. That thread keeps
            // the credential it built when processConnection started.
            if (cthread == null)
            {
                // The event is stored in connect before the thread starts, so the thread can
                // always find it. Either finally block in processConnection sets it after the
                // first attempt or on thread exit.
                AutoResetEvent connectEvent = new AutoResetEvent(false);
                connect = connectEvent;

                cthread = new Thread(new ThreadStart(handleConnection));
                cthread.Start();
                connectEvent.WaitOne();
                connectEvent.Close();
            }

            // A failed first attempt throws here, but the background thread stays alive and keeps
            // retrying every five seconds.
            if (!conn_alive)
            {
                throw new ConnectionFailedException("Unable to connect to Zone Manager");
            }

        }

        /// This method is called to determine the status of the connection used by the provider to interact with the Device.
        /// <returns>A result indicating the state of the connection.</returns>
        public override bool IsConnectionAlive()
        {
            // Returns the background thread's latest view of the connection, read without locking.
            return conn_alive;
        }


        /// <summary>
        /// Interrupts the streaming thread and joins it, so the call blocks until the thread has
        /// left processConnection. It then releases any SetupConnection still waiting.
        /// </summary>
        public override void Close()
        {
            if (cthread != null)
            {
                Thread lastThread = cthread;
                lastThread.Interrupt();
                lastThread.Join();
            }
            conn_alive = false;

            if (connect != null)
            {
                connect.Set();
                connect = null;
            }

        }

        /// <summary>
        /// Dispatches on the command's runtime type name. Each branch either sets the command's
        /// Response or replaces eventargs with a CommandError, and the single result goes to
        /// cmdResponseHandler at the end on the caller's thread. Every branch except GetTagsCommand
        /// refuses when conn_alive is false.
        /// </summary>
        public override void SendMessage(string sourceName, Command command)
        {

            ResponseEventArgs eventargs = new ResponseEventArgs(command);

            //command.Name is unreliable due it being overridden by proxies.  The magic below
            //is to workaround the issue.
            String cmdname = command.GetType().Name;

            switch (cmdname)
            {
                // The profile is fetched before the connection check, so a default source profile
                // is created and cached even when the answer is "not connected".
                case "GetCurrentPropertyProfileCommand":
                    GetCurrentPropertyProfileCommand getCurProfileCmd = command as GetCurrentPropertyProfileCommand;

                    PropertyProfile curprofdev = (sourceName == null) ? GetDevicePropertyProfile() : GetSourcePropertyProfile(sourceName);

                    if (!conn_alive)
                    {
                        eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.CommunicationError, "not connected", "commerror"));
                    }
                    else
                    {
                        getCurProfileCmd.Response = new GetCurrentPropertyProfileResponse(curprofdev);
                    }
                    break;
                // Current and default profiles are the same in-memory object, so a default request
                // also reflects earlier SetProperty or Apply changes.
                case "GetDefaultPropertyProfileCommand":
                    GetDefaultPropertyProfileCommand getDefProfileCmd = command as GetDefaultPropertyProfileCommand;

                    PropertyProfile defprofdev = (sourceName == null) ? GetDevicePropertyProfile() : GetSourcePropertyProfile(sourceName);

                    if (!conn_alive)
                    {
                        eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.CommunicationError, "not connected", "commerror"));
                    }
                    else
                    {
                        getDefProfileCmd.Response = new GetDefaultPropertyProfileResponse(defprofdev);
                    }
                    break;

                // Makes its own one-shot request on the caller's thread, separate from the
                // streaming thread and without checking conn_alive. Reads collected from a full
                // update become the response.
                case "GetTagsCommand":
                    GetTagsCommand gtagscmd = command as GetTagsCommand;

                    Collection<TagReadEvent> evts = new Collection<TagReadEvent>();

                    if (processConnection(evts))
                    {
                        eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.CommunicationError, "error fetching tags", "commerror"));
                    }
                    else
                    {

                        gtagscmd.Response = new GetTagsResponse(evts);
                    }
                    break;
                // The supplied profile object replaces the stored one, so later Get and Set calls
                // read and modify exactly what was applied.
                case "ApplyPropertyProfileCommand":
                    ApplyPropertyProfileCommand aCmd = command as ApplyPropertyProfileCommand;

                    if (!conn_alive)
                    {
                        eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.CommunicationError, "not connected", "commerror"));
                    }
                    else
                    {
                        if (sourceName == null)
                        {
                            devprof = aCmd.PropertyProfile;
                        }
                        else
                        {
                            sourceprops[sourceName] = aCmd.PropertyProfile;
                        }
                        aCmd.Response = new ApplyPropertyProfileResponse();
                    }
                    break;
                // Looks the key up in the device or source profile and reports PropertyNotFound
                // when it is absent.
                case "GetPropertyCommand":
                    GetPropertyCommand gCmd = command as GetPropertyCommand;

                    if (!conn_alive)
                    {
                        eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.CommunicationError, "not connected", "commerror"));
                    }
                    else
                    {
                        PropertyProfile pprovdev = (sourceName == null) ? GetDevicePropertyProfile() : GetSourcePropertyProfile(sourceName);

                        if (pprovdev.ContainsKey(gCmd.PropertyKey))
                        {
                            EntityProperty prop = new EntityProperty(gCmd.PropertyKey, pprovdev[gCmd.PropertyKey]);
                            gCmd.Response = new GetPropertyResponse(prop);
                        }
                        else
                        {
                            eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.PropertyNotFound, "The property [" + gCmd.PropertyKey + "] was not found in this device.", "Property Not Supported"));
                        }
                    }
                    break;
                // Only keys already in the profile can be changed. For example, ("Command",
                // "Request Timeout") on the device succeeds because the default profile holds it,
                // while a key not in the profile fails with PropertyNotFound.
                case "SetPropertyCommand":
                    SetPropertyCommand sCmd = command as SetPropertyCommand;

                    if (!conn_alive)
                    {
                        eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.CommunicationError, "not connected", "commerror"));
                    }
                    else
                    {
                        PropertyProfile pprovdevIn = null;

                        if (sourceName == null)
                        {
                            pprovdevIn = GetDevicePropertyProfile();
                        }
                        else
                        {
                            pprovdevIn = GetSourcePropertyProfile(sourceName);
                        }

                        if (pprovdevIn != null && pprovdevIn.ContainsKey(sCmd.Property.Key))
                        {
                            pprovdevIn[sCmd.Property.Key] = sCmd.Property.PropertyValue;
                            sCmd.Response = new SetPropertyResponse();
                        }
                        else
                        {
                            eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.PropertyNotFound, "The property " + sCmd.Property.Key + " cannot be set on this device.", "Property Not Supported"));
                        }
                    }
                    break;
                default:
                    eventargs = new ResponseEventArgs(command, new CommandError(ErrorCode.FunctionUnsupported, "not supported - " + command.GetType().Name, "notsup"));
                    break;
            }

            cmdResponseHandler(this, eventargs);
        }

        /// <summary>
        /// A null source name makes every profile operation target the device-level profile.
        /// </summary>
        public override void SendMessage(Command command)
        {
            SendMessage(null, command);
        }


        /// <summary>
        /// Returns the stored profile for a source, or builds a default enabled antenna profile and
        /// caches it. Later SetProperty changes therefore persist. Any name is accepted, but a new
        /// profile created here is not added to the sources list.
        /// </summary>
        private PropertyProfile GetSourcePropertyProfile(string sourceName)
        {
            PropertyProfile ret;

            //For antennas, we need to return just the properties used to filter and control notification generation.
            //Return only what we need at this point.
            if (sourceprops.ContainsKey(sourceName))
            {
                ret = sourceprops[sourceName];
            }
            else
            {
                ret = new PropertyProfile();
                ret[new PropertyKey("General", "Description")] = sourceName;
                ret[new PropertyKey("Source", "Source Type")] = SourceType.Antenna;
                ret[new PropertyKey("Source", "System Enabled")] = true;
                ret[new PropertyKey("Source", "Enabled")] = true;
                ret[new PropertyKey("Notification", "Event Mode")] = true;
                ret[new PropertyKey("Command", "Request Timeout")] = 2000;

                // Save property profile in sources list
                sourceprops[sourceName] = ret;

            }

            return ret;

        }

        /// <summary>
        /// Builds the device profile once with fixed description, vendor, timeout and event-mode
        /// values and caches it in devprof. Apply can replace it later.
        /// </summary>
        private PropertyProfile GetDevicePropertyProfile()
        {
            PropertyProfile ret = devprof;

            if (ret == null)
            {
                ret = new PropertyProfile();
                ret[new PropertyKey("General", "Description")] = "RF Code Zone Manager";
                ret[new PropertyKey("General", "Vendor")] = "RF Code Inc";
                ret[new PropertyKey("Command", "Request Timeout")] = 2000;
                ret[new PropertyKey("Notification", "Event Mode")] = true;
                ret[new PropertyKey("Command", "Request Timeout")] = 2000;

                devprof = ret;
            }

            return ret;
        }


        /// <summary>
        /// Represents a method that will handle the response to a given command that was sent to Host.dll for execution.
        /// </summary>
        public override event EventHandler<ResponseEventArgs> CmdResponseEvent
        {
            // Synchronized accessors lock on the instance while combining delegates. The
            // invocation sites read the fields without that lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                cmdResponseHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                cmdResponseHandler -= value;
            }
        }

        /// <summary>
        /// Represents a method that will be called when a given device gets a notification.
        /// </summary>
        public override event EventHandler<NotificationEventArgs> DeviceNotificationEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                notificationHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                notificationHandler -= value;
            }
        }

        /// <summary>
        /// This method can call to raise a notification event on the provider object.
        /// </summary>
        /// <param name="args">Notification event arguments to be raised.</param>
        internal void raiseNotificationEvent(NotificationEventArgs args)
        {
            NotificationEventArgs rting_args = RoundTripNotificationArgs(args);
            if (notificationHandler != null)
            {
                notificationHandler(this, rting_args);
            }
        } //::RaiseNotificationEvent

        /// <summary>
        /// Passes a notification event args through unchanged.
        /// </summary>
        /// <param name="args">Any NotificationEventArgs object.</param>
        /// <returns>The same notification event.</returns>
        private NotificationEventArgs RoundTripNotificationArgs(NotificationEventArgs args)
        {
            return args;
        }

        /// <summary>
        /// processConnection raises this when the streaming thread exits while connected. The
        /// message is prefixed with the device id, e.g. "localhost:6580: connection closed".
        /// </summary>
        private void raiseDeviceClosedEvent(string msg)
        {
            DeviceConnectionDownEvent evt = new DeviceConnectionDownEvent(DeviceInformation.DeviceId + ": " + msg);
            Notification notification = new Notification(evt);
            raiseNotificationEvent(new NotificationEventArgs(notification));
        }

        /// <summary>
        /// Raised as a warning on the transition from connected to a caught failure.
        /// </summary>
        private void raiseDeviceCommErrorEvent(string msg)
        {
            CommunicationErrorEvent evt = new CommunicationErrorEvent(EventLevel.Warning, DeviceInformation.DeviceId + ": " + msg);
            Notification notification = new Notification(evt);
            raiseNotificationEvent(new NotificationEventArgs(notification));
        }

        /// <summary>
        /// Raised when the first XML node is read while conn_alive was false.
        /// </summary>
        private void raiseDeviceCommNormalEvent(string msg)
        {
            CommunicationNormalEvent evt = new CommunicationNormalEvent(DeviceInformation.DeviceId + ": " + msg);
            Notification notification = new Notification(evt);
            raiseNotificationEvent(new NotificationEventArgs(notification));
        }

        /// <summary>
        /// Different events that the device can emit. These events define what type of information the device can provide.
        /// </summary>
        /// <returns>Collection of device events</returns>
        public override Collection<DeviceCapability> GetDeviceCapabilities()
        {
            // Returns a fixed list of supported capabilities, built fresh on each call.
            return createDeviceCapabilities(false);
        }

        private Collection<DeviceCapability> createDeviceCapabilities(bool isSimulated)
        {
            Collection<DeviceCapability> capabilities = new Collection<DeviceCapability>();

            capabilities.Add(DeviceCapability.CommunicationErrorEvent);
            capabilities.Add(DeviceCapability.DeviceClosedEvent);
            capabilities.Add(DeviceCapability.GetCurrentPropertyProfile);
            capabilities.Add(DeviceCapability.GetDefaultPropertyProfile);
            capabilities.Add(DeviceCapability.ApplyPropertyProfile);
            capabilities.Add(DeviceCapability.GetProperty);
            capabilities.Add(DeviceCapability.SetProperty);
            capabilities.Add(DeviceCapability.GetTags);
            capabilities.Add(DeviceCapability.Reboot);
            capabilities.Add(DeviceCapability.TagReadNotification);

            return capabilities;
        }

        public override Collection<string> GetPropertyGroupNames()
        {
            return GetPropertyGroupNamesInt();
        }

        /// <summary>
        /// These four group names match the groups used by the default profiles and by
        /// GetPropertyMetadataInternal.
        /// </summary>
        private static Collection<string> GetPropertyGroupNamesInt()
        {
            Collection<string> result = new Collection<string>();

            result.Add("General");
            result.Add("Source");
            result.Add("Notification");
            result.Add("Command");

            return result;
        }

        public override Dictionary<PropertyKey, RfidDevicePropertyMetadata> GetPropertyMetadata(string propertyGroupName)
        {
            return GetPropertyMetadataInternal(propertyGroupName);

        }

        /// <summary>
        /// A null group name recurses over all four groups and merges the results; the groups' keys
        /// are distinct, so Add never collides. An unknown name returns an empty dictionary.
        /// Description and Event Mode metadata are rebuilt from the library's metadata with the
        /// fifth and last two arguments set to false, while the other keys use the library metadata
        /// as-is.
        /// </summary>
        public static Dictionary<PropertyKey, RfidDevicePropertyMetadata> GetPropertyMetadataInternal(string propertyGroupName)
        {
            Dictionary<PropertyKey, RfidDevicePropertyMetadata> retVal = new Dictionary<PropertyKey, RfidDevicePropertyMetadata>();
            RfidDevicePropertyMetadata metadata;

            if (propertyGroupName == null)
            {
                foreach (String groupname in GetPropertyGroupNamesInt())
                {
                    Dictionary<PropertyKey, RfidDevicePropertyMetadata> rtnpropmeta = GetPropertyMetadataInternal(groupname);
                    foreach (PropertyKey key in rtnpropmeta.Keys)
                    {
                        retVal.Add(key, rtnpropmeta[key]);
                    }
                }
                return retVal;
            }
            switch (propertyGroupName)
            {
                case "General":
                    metadata = new RfidDevicePropertyMetadata(Microsoft.SensorServices.Rfid.Dspi.GeneralPropertyGroup.DescriptionMetadata.Type,
                        Microsoft.SensorServices.Rfid.Dspi.GeneralPropertyGroup.DescriptionMetadata.Description,
                        Microsoft.SensorServices.Rfid.Dspi.GeneralPropertyGroup.DescriptionMetadata.PropertyTargets,
                        Microsoft.SensorServices.Rfid.Dspi.GeneralPropertyGroup.DescriptionMetadata.DefaultValue,
                        false,
                        Microsoft.SensorServices.Rfid.Dspi.GeneralPropertyGroup.DescriptionMetadata.IsMandatory,
                        false, false);
                    retVal.Add(new PropertyKey("General", "Description"), metadata);
                    retVal.Add(new PropertyKey("General", "Vendor"), Microsoft.SensorServices.Rfid.Dspi.GeneralPropertyGroup.VendorMetadata);
                    break;
                case "Command":
                    retVal.Add(new PropertyKey("Command", "Request Timeout"), Microsoft.SensorServices.Rfid.Dspi.CommandPropertyGroup.RequestTimeoutMetadata);
                    break;
                case "Notification":
                    metadata = new RfidDevicePropertyMetadata(Microsoft.SensorServices.Rfid.Dspi.NotificationPropertyGroup.EventModeMetadata.Type,
                        Microsoft.SensorServices.Rfid.Dspi.NotificationPropertyGroup.EventModeMetadata.Description,
                        Microsoft.SensorServices.Rfid.Dspi.NotificationPropertyGroup.EventModeMetadata.PropertyTargets,
                        Microsoft.SensorServices.Rfid.Dspi.NotificationPropertyGroup.EventModeMetadata.DefaultValue,
                        false,
                        Microsoft.SensorServices.Rfid.Dspi.NotificationPropertyGroup.EventModeMetadata.IsMandatory,
                        false, false);
                    retVal.Add(new PropertyKey("Notification", "Event Mode"), metadata);
                    break;
                case "Source":
                    retVal.Add(new PropertyKey("Source", "Enabled"), Microsoft.SensorServices.Rfid.Dspi.SourcePropertyGroup.EnabledMetadata);
                    retVal.Add(new PropertyKey("Source", "System Enabled"), Microsoft.SensorServices.Rfid.Dspi.SourcePropertyGroup.SystemEnabledMetadata);
                    retVal.Add(new PropertyKey("Source", "Source Type"), Microsoft.SensorServices.Rfid.Dspi.SourcePropertyGroup.SourceTypeMetadata);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Returns a list of names of all the sources/aggregators currently present on the device.
        /// </summary>
        /// <returns>List of names of all the sources/aggregators on the device</returns>
        public override Dictionary<string, PropertyProfile> GetSources()
        {
            // One entry per zone name seen so far, starting with "no-match". Each lookup also
            // creates and caches a default profile for a zone that has none yet.
            Dictionary<string, PropertyProfile> ret = new Dictionary<string, PropertyProfile>();

            foreach (string source in sources)
            {
                ret.Add(source, GetSourcePropertyProfile(source));
            }

            return ret;
        }

        /// <summary>
        /// Returns general information about this device. 
        /// Some devices will support multiple sources to support RfidEvents. These sources produce Observations. 
        /// Aggregators will be created to combine Observations produced by sources into RfidEvents. 
        /// </summary>
        public override DeviceInformation DeviceInformation
        {
            // Set once in the constructor from host and port.
            get { return info; }
        }

        /// <summary>
        /// This method attempts to see if the firmware image provided to it is compatible with the device, and returns a firmware comparison result.
        /// This method is not supported here.
        /// </summary>
        /// <param name="firmwareLocation">File from which to read the new firmware image.</param>
        /// <returns>Comparison result for the firmware image with device</returns>
        public override FirmwareComparisonInformation CheckFirmwareCompatibility(string firmwareLocation)
        {
            // Always throws with the FunctionUnsupported code; no firmware is read.
            RfidProviderException ex = new RfidProviderException("CheckFirmwareCompatibility() not supported");

            ex.ErrorCode = ErrorCode.FunctionUnsupported.ToString();
            throw ex;
        }

        /// <summary>
        /// Reboots the device managed by this provider. This device proxy has to be discarded after this operation
        /// </summary>
        public override void Reboot()
        {
            // Only stops the streaming thread; nothing is sent to the remote service.
            Close();
        }

        /// <summary>
        /// Builds a read event with the packed id, the zone as source and a fixed Barcode tag type.
        /// The selector asks for id, time and type but not data. Vendor data holds the tag's
        /// attributes plus the original "tagid" text. The event is added to evts in snapshot mode
        /// and raised as a notification in streaming mode.
        /// </summary>
        private void handleTagReadEvent(object sender, byte[] id, string source, DateTime timestamp, Dictionary<string,string> attrs, Collection<TagReadEvent> evts, string tagid)
        {
            TagDataSelector selector = new TagDataSelector();
            selector.IsId = true;
            selector.IsTime = true;
            selector.IsType = true;
            selector.IsData = false;
            selector.IsNumberingSystemIdentifier = false;

            TagReadEvent evt = new TagReadEvent(id, TagType.Barcode, null, source, timestamp, null, selector);

            foreach (KeyValuePair<string,string> e in attrs) {
                evt.VendorSpecificData.Add(e.Key, e.Value);
            }

            evt.VendorSpecificData.Add("tagid", tagid);

            if (evts != null)
            {
                evts.Add(evt);
            }
            else
            {
                Notification tagreadnotification = new Notification(evt);

                NotificationEventArgs eventargs = new NotificationEventArgs(tagreadnotification);

                if (notificationHandler != null)
                {
                    notificationHandler(this, eventargs);
                }
            }
        }

        /// <summary>
        /// Builds a vendor-defined tag-lost event whose vendor data holds the tag's attributes, the
        /// packed bytes as "bt-tagid" and the original id as "tagid". The zone becomes the source
        /// and the device id the device name.
        /// </summary>
        private void handleTagLostEvent(string devname, byte[] id, string source, DateTime timestamp, Dictionary<string,string> attrs, string tagid)
        {
            VendorSpecificInformation vsInfo = new VendorSpecificInformation();
            foreach (KeyValuePair<string, string> e in attrs)
            {
                vsInfo.Add(e.Key, e.Value);
            }
            vsInfo.Add("bt-tagid", id);
            vsInfo.Add("tagid", tagid);

            VendorDefinedEvent vdevent = new VendorDefinedEvent("TagLostEvent", TAGLOSTEVENTTYPE, vsInfo);
            vdevent.Time = timestamp;
            vdevent.Source = source;
            vdevent.DeviceName = devname;

            Notification tagreadnotification = new Notification(vdevent);

            NotificationEventArgs eventargs = new NotificationEventArgs(tagreadnotification);

            if (notificationHandler != null)
            {
                notificationHandler(this, eventargs);
            }

        }

    }
}

/*
 * Runs the device proxy's connected jobs against an in-process Zone Manager server that each test
 * gets fresh on a free loopback port, with the device built by ProviderTests.NewDevice. Device
 * notifications are queued in a blocking collection that Next drains with a timeout. Command
 * responses land in one field that Send reads as soon as SendMessage returns. Tests seed server
 * state with Apply before or after Connect, then assert on what follows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Dspi;
using Xunit;
using Xunit.Sdk;
using ZoneManager;

namespace TalraLia.Tests
{
    // The device's live jobs, against the Zone Manager stand-in started on a free port.
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// An authentication type other than user name and password, used only to check that
        /// SetupConnection refuses it.
        /// </summary>
        class CertificateInformation : AuthenticationInformation
        {
        }

        /// <summary>
        /// Kept after construction so GetTagsAnswersTheCurrentTags can bind its own listener on the
        /// same port while the server is stopped.
        /// </summary>
        readonly int port;
        readonly ZoneManagerServer server;
        /// <summary>
        /// Holds the Event of every device notification in arrival order; Next consumes from it, so
        /// a notification it skips is gone for later calls too.
        /// </summary>
        readonly BlockingCollection<object> events = new BlockingCollection<object>();
        readonly PhysicalDeviceProxy device;
        /// <summary>
        /// Overwritten by each CmdResponseEvent, so it holds only the latest response; a command
        /// that raised none would leave the previous one here.
        /// </summary>
        ResponseEventArgs response;

        public DeviceTests()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // the server can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new ZoneManagerServer("admin", "secret", port);
            server.Start();
            device = ProviderTests.NewDevice(port);
            // Subscribed before any Connect so the notifications raised while the connection is
            // set up are queued too.
            device.DeviceNotificationEvent += (sender, args) => events.Add(args.Notification.Event);
            device.CmdResponseEvent += (sender, args) => response = args;
        }

        public void Dispose()
        {
            device.Close();
            server.Stop();
        }

        void Connect(string password)
        {
            // The user name always matches the server's; only the password varies, so tests can
            // try a wrong one. NetworkCredential turns the plain string into the SecurePassword
            // the authentication type takes.
            device.SetupConnection(new UserNameAuthenticationInformation("admin", new NetworkCredential("", password).SecurePassword));
        }

        // The next notification of that kind, skipping others.
        T Next<T>() where T : class
        {
            // Each TryTake waits up to 10000 ms; the test fails only when no notification of any
            // kind arrives in that time, so other kinds arriving keep the wait going.
            object notification;
            while (events.TryTake(out notification, 10000))
            {
                T match = notification as T;
                if (match != null)
                {
                    return match;
                }
            }
            throw new XunitException("no " + typeof(T).Name + " came");
        }

        ResponseEventArgs Send(string source, Command command)
        {
            // Relies on the response event firing during SendMessage; whatever is in response
            // afterwards is returned.
            device.SendMessage(source, command);
            return response;
        }

        [Fact]
        public void ConnectReportsTheTagsThere()
        {
            // Three tags before connecting: one with a zone and an extra attribute, one with no
            // zone, and one whose id contains a dash.
            server.Apply("tag 1234 locationzone=Dock1 battery=ok");
            server.Apply("tag 77");
            server.Apply("tag 1-23");

            Connect("secret");

            Assert.NotNull(Next<CommunicationNormalEvent>());
            Assert.True(device.IsConnectionAlive());
            // The id text "1234" is expected as the two bytes 0x12, 0x34, the zone as Source, and
            // the raw id and other attributes as vendor data.
            TagReadEvent first = Next<TagReadEvent>();
            Assert.Equal(new byte[] { 0x12, 0x34 }, first.TagId);
            Assert.Equal("Dock1", first.Source);
            Assert.Equal("1234", first.VendorSpecificData["tagid"]);
            Assert.Equal("ok", first.VendorSpecificData["battery"]);
            // A tag with no zone is reported under the source "no-match", the one source an
            // unconnected device lists.
            Assert.Equal("no-match", Next<TagReadEvent>().Source);
            Assert.Equal(new byte[] { 0x01, 0x2D, 0x23 }, Next<TagReadEvent>().TagId);
        }

        [Fact]
        public void LiveTagChangesAreNotified()
        {
            server.Apply("tag 1234 locationzone=Dock1");
            Connect("secret");
            // Drains the report from connecting so the next TagReadEvent is the one caused by the
            // zone change.
            Next<TagReadEvent>();

            server.Apply("tag 1234 locationzone=Dock2");
            Assert.Equal("Dock2", Next<TagReadEvent>().Source);
            // A zone first seen in a live update becomes one of the device's sources.
            Assert.Contains("Dock2", device.GetSources().Keys);

            server.Apply("tag-delete 1234");
            // Deletion arrives as a vendor-defined event carrying the tag's last zone as Source
            // and its id as bytes under bt-tagid.
            VendorDefinedEvent lost = Next<VendorDefinedEvent>();
            Assert.Equal("TagLostEvent", lost.Name);
            Assert.Equal("Dock2", lost.Source);
            Assert.Equal(new byte[] { 0x12, 0x34 }, lost.VendorSpecificData["bt-tagid"]);
        }

        [Fact]
        public void LiveReaderChangesAreNotified()
        {
            Connect("secret");

            server.Apply("reader r1 name=front");
            server.Apply("reader r1 name=back");
            server.Apply("reader-delete r1");

            // The three events are expected in the same order the changes were applied.
            foreach (string name in new string[] { "ReaderCreateEvent", "ReaderUpdateEvent", "ReaderDeleteEvent" })
            {
                VendorDefinedEvent reader = Next<VendorDefinedEvent>();
                Assert.Equal(name, reader.Name);
                Assert.Equal("r1", reader.VendorSpecificData["readerid"]);
            }
        }

        [Fact]
        public void WrongPasswordOrOtherAuthenticationIsRefused()
        {
            Assert.Throws<ConnectionFailedException>(() => device.SetupConnection(new CertificateInformation()));
            Assert.Throws<ConnectionFailedException>(() => Connect("wrong"));
            // Both refusals must leave the device without a live connection.
            Assert.False(device.IsConnectionAlive());
        }

        [Fact]
        public void GetTagsAnswersTheCurrentTags()
        {
            server.Apply("tag 1234 locationzone=Dock1");
            server.Apply("tag 5678 locationzone=Dock1");
            server.Apply("tag-delete 1234");
            Connect("secret");

            // The answer sits on the command object inside the response args; 1234 was deleted
            // before connecting, so only 5678 is expected.
            Collection<TagReadEvent> tags = ((GetTagsCommand)Send(null, new GetTagsCommand()).Command).Response.Tags;
            Assert.Equal("5678", Assert.Single(tags).VendorSpecificData["tagid"]);

            server.Stop();
            // With the server stopped, the command fails through CommandError rather than by
            // throwing.
            Assert.Equal(ErrorCode.CommunicationError, Send(null, new GetTagsCommand()).CommandError.ErrorCode);

            // A server that cuts its document short is a communication error too.
            TcpListener cutShort = new TcpListener(IPAddress.Loopback, port);
            cutShort.Start();
            // Each connection gets an HTTP body whose length matches Content-Length but whose XML
            // element is never closed. The loop ends when Stop makes AcceptSocket throw, ending
            // the task.
            Task.Run(() =>
            {
                while (true)
                {
                    using (Socket client = cutShort.AcceptSocket())
                    {
                        client.Receive(new byte[4096]);
                        client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\n<tags>"));
                    }
                }
            });
            Assert.Equal(ErrorCode.CommunicationError, Send(null, new GetTagsCommand()).CommandError.ErrorCode);
            cutShort.Stop();
            // Leaves a started server behind, as the constructor did, for Dispose to stop.
            server.Start();
        }

        [Fact]
        public void ProfilesAndPropertiesWhenConnected()
        {
            Connect("secret");
            PropertyKey timeout = new PropertyKey("Command", "Request Timeout");
            PropertyKey unknown = new PropertyKey("General", "Unknown");

            GetCurrentPropertyProfileCommand current = new GetCurrentPropertyProfileCommand();
            Send(null, current);
            // Before any profile is applied, the current profile reports the vendor name under
            // General/Vendor.
            Assert.Equal("RF Code Inc", current.Response.PropertyProfile[new PropertyKey("General", "Vendor")]);
            GetDefaultPropertyProfileCommand sourceDefault = new GetDefaultPropertyProfileCommand();
            Send("no-match", sourceDefault);
            Assert.Equal(SourceType.Antenna, sourceDefault.Response.PropertyProfile[new PropertyKey("Source", "Source Type")]);

            // A null CommandError means the set succeeded; the value is then read back from the
            // same source.
            Assert.Null(Send("no-match", new SetPropertyCommand(new EntityProperty(timeout, 500))).CommandError);
            GetPropertyCommand get = new GetPropertyCommand(timeout);
            Send("no-match", get);
            Assert.Equal(500, get.Response.Property.PropertyValue);
            // Unknown keys fail for both get and set with PropertyNotFound in the response, not by
            // throwing.
            Assert.Equal(ErrorCode.PropertyNotFound, Send(null, new GetPropertyCommand(unknown)).CommandError.ErrorCode);
            Assert.Equal(ErrorCode.PropertyNotFound, Send(null, new SetPropertyCommand(new EntityProperty(unknown, 1))).CommandError.ErrorCode);

            PropertyProfile applied = new PropertyProfile();
            applied[timeout] = 100;
            Send(null, new ApplyPropertyProfileCommand(applied));
            Send(null, current);
            // Same, not Equal: the applied profile object itself is expected back as the current
            // profile.
            Assert.Same(applied, current.Response.PropertyProfile);
        }

        [Fact]
        public void LostConnectionIsReportedAndRegained()
        {
            Connect("secret");
            Next<CommunicationNormalEvent>();

            // Stopping the server should raise an error event mentioning a lost connection; after
            // the restart the device is expected to come back by itself, with no second Connect.
            server.Stop();
            Assert.Contains("connection lost", Next<CommunicationErrorEvent>().Message);
            server.Start();

            Assert.NotNull(Next<CommunicationNormalEvent>());
            Assert.True(device.IsConnectionAlive());
        }

        [Fact]
        public void CloseEndsTheConnection()
        {
            Connect("secret");

            // This Close comes before the one in Dispose, so the device is closed twice in this
            // test.
            device.Close();

            Assert.Contains("connection closed", Next<DeviceConnectionDownEvent>().Message);
            Assert.False(device.IsConnectionAlive());
        }
    }
}

// Does the RFID server host's part: loads TalraLiaDeviceProvider, discovers the Zone Manager, opens the
// device with the user name and password given, prints every notification and answer, and makes one
// call into the provider or the device for each command typed, until "quit".
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Management;

namespace TalraLia.Example
{
    public class Program
    {
        const string Usage = "commands (quote names with spaces): tags | profile [SOURCE] | default [SOURCE] | get GROUP NAME [SOURCE]"
            + " | set GROUP NAME VALUE [SOURCE] | apply GROUP NAME VALUE [SOURCE] | sources | capabilities"
            + " | metadata [GROUP] | firmware FILE | discover | provider-set GROUP NAME VALUE | reboot | quit";

        /// <summary>
        /// OnDiscovery writes this field, and Main reads it once, right after StartDiscovery
        /// returns. So it names a device only if DiscoveryEvent was raised before that return. If
        /// several devices are announced, the last one wins. A later discover command overwrites it
        /// but leaves the already opened device in use.
        /// </summary>
        static ConnectionInformation discovered;

        public static void Main(string[] args)
        {
            // Exactly two arguments are needed, the user name and then the password. Anything else
            // prints the usage and exits before the provider is touched.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example USER PASSWORD");
                return;
            }
            // The metadata comes from a static method, so it can be printed before any provider
            // exists or is initialised.
            ProviderMetadata metadata = TalraLiaDeviceProvider.GetProviderMetadata();
            Console.WriteLine("provider: " + metadata.ProviderInformation.Vendor + ", " + metadata.ProviderInformation.Description
                + ", version " + metadata.ProviderInformation.Version);
            Console.WriteLine("capabilities: " + string.Join(", ", metadata.Capabilities));
            Console.WriteLine("provider properties: " + string.Join(", ", metadata.ProviderPropertyMetadata.Keys));
            Console.WriteLine("device properties: " + string.Join(", ", metadata.DevicePropertyMetadata.Keys));

            TalraLiaDeviceProvider provider = new TalraLiaDeviceProvider();
            // Init runs first, with no logger in the context and an empty set of start-up
            // properties. DiscoveryEvent is subscribed before StartDiscovery so that a device
            // announced during that call still reaches OnDiscovery.
            provider.Init(new RfidProviderContext(null), "TalraLia", new PropertyProfile());
            provider.DiscoveryEvent += OnDiscovery;
            provider.StartDiscovery();

            PhysicalDeviceProxy device = provider.GetDevice(discovered);
            // Both handlers are attached before SetupConnection, so notifications and answers
            // raised while connecting are printed too.
            device.DeviceNotificationEvent += OnNotification;
            device.CmdResponseEvent += OnResponse;
            try
            {
                // NetworkCredential only serves to copy the plain password from the command line
                // into a SecureString; its empty user name is not used.
                SecureString password = new NetworkCredential("", args[1]).SecurePassword;
                device.SetupConnection(new UserNameAuthenticationInformation(args[0], password));
                Console.WriteLine("connected to " + device.DeviceInformation.DeviceId);
            }
            catch (ConnectionFailedException ex)
            {
                // Only a failed connection is caught here. The command loop below still starts, so
                // commands then go to a device that did not connect, and whatever they throw is
                // printed by the loop. Any other exception from SetupConnection ends Main.
                Console.WriteLine("connection failed: " + ex.Message);
            }

            Console.WriteLine(Usage);
            string line;
            // The loop ends at end of input, when ReadLine gives null, or at a line that is
            // exactly quit apart from surrounding spaces. Quit followed by other words is not a
            // known command and prints the usage.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    // Run is false only for an unknown command name or a wrong word count. A blank
                    // line gives no words and is ignored.
                    if (!Run(provider, device, Words(line)))
                    {
                        Console.WriteLine(Usage);
                    }
                }
                catch (Exception ex)
                {
                    // No exception ends the loop. Each is printed as its type name, then the error
                    // code for provider exceptions, then the message, and the next line is read.
                    RfidProviderException providerException = ex as RfidProviderException;
                    Console.WriteLine(ex.GetType().Name + (providerException != null ? " " + providerException.ErrorCode : "") + ": " + ex.Message);
                }
            }
            device.Close();
            provider.Shutdown();
        }

        // The fewest and the most words that each command takes after its name.
        static readonly Dictionary<string, int[]> Arguments = new Dictionary<string, int[]>
        {
            { "tags", new int[] { 0, 0 } }, { "profile", new int[] { 0, 1 } }, { "default", new int[] { 0, 1 } },
            { "get", new int[] { 2, 3 } }, { "set", new int[] { 3, 4 } }, { "apply", new int[] { 3, 4 } },
            { "sources", new int[] { 0, 0 } }, { "capabilities", new int[] { 0, 0 } }, { "metadata", new int[] { 0, 1 } },
            { "firmware", new int[] { 1, 1 } }, { "discover", new int[] { 0, 0 } }, { "provider-set", new int[] { 3, 3 } },
            { "reboot", new int[] { 0, 0 } }
        };

        // Makes the call that one command line asks for; false when the line can't be read.
        static bool Run(TalraLiaDeviceProvider provider, PhysicalDeviceProxy device, string[] words)
        {
            if (words.Length == 0)
            {
                return true;
            }
            int[] range;
            // Names are matched case-sensitively. For "get General Name" there are 2 words after
            // the name, inside 2 to 3, so it runs; "get General" has 1, so Run returns false
            // without any call.
            if (!Arguments.TryGetValue(words[0], out range) || words.Length - 1 < range[0] || words.Length - 1 > range[1])
            {
                return false;
            }
            // Every name in Arguments has a case here, so any line that passed the check above
            // makes its call.
            switch (words[0])
            {
                case "tags":
                    device.SendMessage(new GetTagsCommand());
                    break;
                case "profile":
                    device.SendMessage(Source(words, 1), new GetCurrentPropertyProfileCommand());
                    break;
                case "default":
                    device.SendMessage(Source(words, 1), new GetDefaultPropertyProfileCommand());
                    break;
                case "get":
                    device.SendMessage(Source(words, 3), new GetPropertyCommand(new PropertyKey(words[1], words[2])));
                    break;
                case "set":
                    // Value turns the typed text into an int, a bool or a string before it goes
                    // into the property.
                    device.SendMessage(Source(words, 4), new SetPropertyCommand(new EntityProperty(new PropertyKey(words[1], words[2]), Value(words[3]))));
                    break;
                case "apply":
                    PropertyProfile profile = new PropertyProfile();
                    profile[new PropertyKey(words[1], words[2])] = Value(words[3]);
                    device.SendMessage(Source(words, 4), new ApplyPropertyProfileCommand(profile));
                    break;
                case "sources":
                    Console.WriteLine("sources: " + string.Join(", ", device.GetSources().Keys));
                    break;
                case "capabilities":
                    Console.WriteLine("capabilities: " + string.Join(", ", device.GetDeviceCapabilities()));
                    Console.WriteLine("property groups: " + string.Join(", ", device.GetPropertyGroupNames()));
                    break;
                case "metadata":
                    // Without a group word, Source gives null, which is passed on as the group
                    // name. Each entry prints as Group/Name, then the value type's name, its
                    // description and its default.
                    foreach (KeyValuePair<PropertyKey, RfidDevicePropertyMetadata> entry in device.GetPropertyMetadata(Source(words, 1)))
                    {
                        Console.WriteLine(entry.Key + ": " + entry.Value.Type.Name + ", " + entry.Value.Description + ", default " + entry.Value.DefaultValue);
                    }
                    break;
                case "firmware":
                    // The comparison result is discarded; only an exception thrown by the check
                    // shows up.
                    device.CheckFirmwareCompatibility(words[1]);
                    break;
                case "discover":
                    // Any device found again goes through OnDiscovery, which prints it and
                    // replaces discovered, but the device opened at start stays the one in use.
                    provider.TriggerDiscovery();
                    break;
                case "provider-set":
                    provider.SetProviderProperty(new EntityProperty(new PropertyKey(words[1], words[2]), Value(words[3])));
                    break;
                case "reboot":
                    device.Reboot();
                    break;
            }
            return true;
        }

        // Splits a command line into words; a name with spaces, such as "Request Timeout", is quoted.
        static string[] Words(string line)
        {
            // A match is either a double-quoted run, whose inner text is group 1, or a run of
            // non-space characters. For get Command "Request Timeout" the words are get, Command
            // and Request Timeout. A quote that is never closed stays part of a plain word, and ""
            // gives an empty word.
            MatchCollection matches = Regex.Matches(line, "\"([^\"]*)\"|\\S+");
            string[] words = new string[matches.Count];
            for (int i = 0; i < matches.Count; i++)
            {
                words[i] = matches[i].Groups[1].Success ? matches[i].Groups[1].Value : matches[i].Value;
            }
            return words;
        }

        static string Source(string[] words, int index)
        {
            // Run's count check means the word at index, when present, is the last one on the
            // line.
            return words.Length > index ? words[index] : null;
        }

        // A typed value is given to the device as a number or a flag where it reads as one.
        static object Value(string text)
        {
            int number;
            bool flag;
            // Int is tried before bool, so 1 becomes the number 1, not true. true or False become
            // bools, since bool parsing ignores case. Text such as 2000ms, or a number too large
            // for int such as 3000000000, stays a string.
            if (int.TryParse(text, out number))
            {
                return number;
            }
            if (bool.TryParse(text, out flag))
            {
                return flag;
            }
            return text;
        }

        static void OnDiscovery(object sender, DiscoveryEventArgs args)
        {
            // This handler expects TCP transport settings, since the cast throws for any other
            // kind. It also expects a General/Name entry in the device properties, since the
            // dictionary indexer throws when that entry is missing. The freshly built key is found
            // because PropertyKey compares by group and name.
            discovered = args.DeviceInformation.ConnectionInformation;
            TcpTransportSettings settings = (TcpTransportSettings)discovered.TransportSettings;
            Console.WriteLine("discovered " + args.DeviceProperties[new PropertyKey("General", "Name")] + " at "
                + settings.Host + ":" + settings.Port + " for provider " + discovered.ProviderName);
        }

        static void OnNotification(object sender, NotificationEventArgs args)
        {
            // Event is a plain object, so its kind is told by type tests, and any kind not listed
            // below prints nothing.
            object notification = args.Notification.Event;
            TagReadEvent tag = notification as TagReadEvent;
            VendorDefinedEvent vendorEvent = notification as VendorDefinedEvent;
            if (tag != null)
            {
                Console.WriteLine("TagReadEvent " + Convert.ToHexString(tag.TagId) + " source " + tag.Source + Data(tag.VendorSpecificData));
            }
            else if (vendorEvent != null)
            {
                Console.WriteLine(vendorEvent.Name + " source " + vendorEvent.Source + Data(vendorEvent.VendorSpecificData));
            }
            else if (notification is CommunicationNormalEvent)
            {
                Console.WriteLine("CommunicationNormalEvent: " + ((CommunicationNormalEvent)notification).Message);
            }
            else if (notification is CommunicationErrorEvent)
            {
                Console.WriteLine("CommunicationErrorEvent: " + ((CommunicationErrorEvent)notification).Message);
            }
            else if (notification is DeviceConnectionDownEvent)
            {
                Console.WriteLine("DeviceConnectionDownEvent: " + ((DeviceConnectionDownEvent)notification).Message);
            }
        }

        static string Data(VendorSpecificInformation data)
        {
            // Appends a space and key=value for each entry, with byte arrays as upper-case hex and
            // other values by their ToString. An empty collection gives an empty string. An entry
            // Count holding 5 adds " Count=5".
            string text = "";
            foreach (KeyValuePair<string, object> entry in data)
            {
                byte[] bytes = entry.Value as byte[];
                text += " " + entry.Key + "=" + (bytes != null ? Convert.ToHexString(bytes) : entry.Value);
            }
            return text;
        }

        static void OnResponse(object sender, ResponseEventArgs args)
        {
            Command command = args.Command;
            // A non-null CommandError means the command failed and is printed whatever its type.
            // Otherwise the answer is read from the Response property of the command object that
            // was sent.
            if (args.CommandError != null)
            {
                Console.WriteLine(command.GetType().Name + " error " + args.CommandError.ErrorCode + ": " + args.CommandError.Message);
            }
            else if (command is GetCurrentPropertyProfileCommand)
            {
                Print(((GetCurrentPropertyProfileCommand)command).Response.PropertyProfile);
            }
            else if (command is GetDefaultPropertyProfileCommand)
            {
                Print(((GetDefaultPropertyProfileCommand)command).Response.PropertyProfile);
            }
            else if (command is GetPropertyCommand)
            {
                EntityProperty property = ((GetPropertyCommand)command).Response.Property;
                Console.WriteLine(property.Key + " = " + property.PropertyValue);
            }
            else if (command is GetTagsCommand)
            {
                Console.WriteLine(((GetTagsCommand)command).Response.Tags.Count + " tags");
                foreach (TagReadEvent tag in ((GetTagsCommand)command).Response.Tags)
                {
                    Console.WriteLine("  " + Convert.ToHexString(tag.TagId) + " source " + tag.Source + Data(tag.VendorSpecificData));
                }
            }
            else
            {
                // Commands with no answer to print, such as SetPropertyCommand and
                // ApplyPropertyProfileCommand, only report their type name and done.
                Console.WriteLine(command.GetType().Name + " done");
            }
        }

        static void Print(PropertyProfile profile)
        {
            // Each entry prints indented as Group/Name = value, through PropertyKey's ToString; an
            // empty profile prints nothing.
            foreach (KeyValuePair<PropertyKey, object> entry in profile)
            {
                Console.WriteLine("  " + entry.Key + " = " + entry.Value);
            }
        }
    }
}

// Stand-in for the SolriLin Zone Manager: holds tags and readers, changed by lines such as
// "tag ID NAME=VALUE...", and reports them over HTTP as the XML updates that the device proxy reads.
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZoneManager
{
    public class ZoneManagerServer
    {
        public const string Usage = "usage: tag ID NAME=VALUE... | tag-delete ID | reader ID NAME=VALUE... | reader-delete ID";
        const string Path = "/solrilin_zonemgr/zonemgr/api/tagupdates.xml";
        const string CookieName = "zmsession";

        readonly string authorization;
        readonly int port;
        readonly object sync = new object();
        readonly Dictionary<string, Dictionary<string, string>> tags = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, Dictionary<string, string>> readers = new Dictionary<string, Dictionary<string, string>>();
        // Every change as its update-event; a session holds how much of this log it has been sent.
        readonly List<string> changes = new List<string>();
        readonly Dictionary<string, int> sessions = new Dictionary<string, int>();
        // Completed at the next change, or at a stop, to wake the polls that wait for one.
        TaskCompletionSource changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        WebApplication web;
        bool stopping;

        public ZoneManagerServer(string user, string password, int port)
        {
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            this.port = port;
        }

        public void Start()
        {
            lock (sync)
            {
                stopping = false;
            }
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://localhost:" + port);
            builder.Logging.ClearProviders();
            web = builder.Build();
            web.Run(Serve);
            web.StartAsync().GetAwaiter().GetResult();
        }

        // Waiting polls are answered at once, and the web server lets every answer finish before it stops.
        public void Stop()
        {
            lock (sync)
            {
                stopping = true;
                changed.TrySetResult();
            }
            web.StopAsync().GetAwaiter().GetResult();
            web.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        // Applies one line of input; false when the line can't be read.
        public bool Apply(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
            {
                return false;
            }
            lock (sync)
            {
                switch (words[0])
                {
                    case "tag":
                        return Change("tag", tags, words);
                    case "reader":
                        return Change("reader", readers, words);
                    case "tag-delete":
                        return Delete("tag", tags, words);
                    case "reader-delete":
                        return Delete("reader", readers, words);
                }
            }
            return false;
        }

        bool Change(string kind, Dictionary<string, Dictionary<string, string>> entities, string[] words)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            for (int i = 2; i < words.Length; i++)
            {
                int split = words[i].IndexOf('=');
                if (split < 1)
                {
                    return false;
                }
                attributes[words[i].Substring(0, split)] = words[i].Substring(split + 1);
            }
            string eventType = "update";
            Dictionary<string, string> entity;
            if (!entities.TryGetValue(words[1], out entity))
            {
                eventType = "create";
                entity = new Dictionary<string, string>();
                entities[words[1]] = entity;
            }
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                entity[attribute.Key] = attribute.Value;
            }
            Record(UpdateEvent(eventType, kind, words[1], entity));
            return true;
        }

        bool Delete(string kind, Dictionary<string, Dictionary<string, string>> entities, string[] words)
        {
            Dictionary<string, string> entity;
            if (words.Length != 2 || !entities.TryGetValue(words[1], out entity))
            {
                return false;
            }
            entities.Remove(words[1]);
            Record(UpdateEvent("delete", kind, words[1], entity));
            return true;
        }

        void Record(string updateEvent)
        {
            changes.Add(updateEvent);
            changed.TrySetResult();
            changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        static string UpdateEvent(string eventType, string kind, string id, Dictionary<string, string> attributes)
        {
            StringBuilder xml = new StringBuilder();
            xml.Append("<update-event><attrib id=\"eventtype\">").Append(eventType).Append("</attrib>");
            xml.Append('<').Append(kind).Append(" id=\"").Append(SecurityElement.Escape(id)).Append("\">");
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                xml.Append("<attrib id=\"").Append(SecurityElement.Escape(attribute.Key)).Append("\">");
                xml.Append(SecurityElement.Escape(attribute.Value)).Append("</attrib>");
            }
            xml.Append("</").Append(kind).Append("></update-event>");
            return xml.ToString();
        }

        async Task Serve(HttpContext context)
        {
            if (context.Request.Path != Path)
            {
                context.Response.StatusCode = 404;
                return;
            }
            if (context.Request.Headers.Authorization != authorization)
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Zone Manager\"";
                return;
            }
            string body;
            if (context.Request.Query["_init"] == "true")
            {
                body = Init(context.Response);
            }
            else
            {
                string session = context.Request.Cookies[CookieName] ?? "";
                Task change;
                lock (sync)
                {
                    change = stopping ? Task.CompletedTask : changed.Task;
                }
                body = Poll(session);
                if (body == "")
                {
                    await Task.WhenAny(change, Task.Delay(1000));
                    body = Poll(session);
                }
            }
            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><updates>" + body + "</updates>");
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength = bytes.Length;
            await context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
        }

        // A new session, and every tag and reader there as created.
        string Init(HttpResponse response)
        {
            StringBuilder body = new StringBuilder();
            lock (sync)
            {
                string session = Guid.NewGuid().ToString("N");
                sessions[session] = changes.Count;
                response.Cookies.Append(CookieName, session);
                foreach (KeyValuePair<string, Dictionary<string, string>> tag in tags)
                {
                    body.Append(UpdateEvent("create", "tag", tag.Key, tag.Value));
                }
                foreach (KeyValuePair<string, Dictionary<string, string>> reader in readers)
                {
                    body.Append(UpdateEvent("create", "reader", reader.Key, reader.Value));
                }
            }
            return body.ToString();
        }

        // The session's changes since its last answer, or null for a session it does not know.
        string Poll(string session)
        {
            StringBuilder body = new StringBuilder();
            lock (sync)
            {
                int sent;
                if (!sessions.TryGetValue(session, out sent))
                {
                    return null;
                }
                for (; sent < changes.Count; sent++)
                {
                    body.Append(changes[sent]);
                }
                sessions[session] = sent;
            }
            return body.ToString();
        }
    }
}

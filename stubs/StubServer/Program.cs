/*
 * Stand-in for the document-sharing service: one self-hosted OWIN process serving the REST API
 * and the SignalR hub on a loopback address (the setting Url, or the first argument).
 */
using Microsoft.Owin.Hosting;
using Owin;
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace DesktopConnect.StubServer
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.MapSignalR();
            app.Run(Api.Handle);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Url"];
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Store.Instance = Store.Load(Path.Combine(baseDirectory, "data.json"), Path.Combine(baseDirectory, ConfigurationManager.AppSettings["UpdatesFolder"]));
            using (WebApp.Start<Startup>(url))
            {
                Console.WriteLine("Stub server listening on " + url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

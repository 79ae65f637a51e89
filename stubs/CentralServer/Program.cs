// Stand-in for the project's Python backend (MichelsonCentralServer.py, not part of the project):
// starts the stand-in server and serves until Ctrl+C or SIGTERM.
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace CentralServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ManualResetEventSlim stop = new ManualResetEventSlim(false);

            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            IDisposable server;
            try
            {
                server = Backend.Start();
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("CentralServer stand-in cannot listen on 127.0.0.1:" + Backend.AskPort + " and :" + Backend.FramePort + ": " + ex.Message);
                return 1;
            }

            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            }))
            using (server)
            {
                Console.WriteLine("CentralServer stand-in: POST http://127.0.0.1:" + Backend.AskPort + "/ask, frames on tcp://127.0.0.1:" + Backend.FramePort + ". Ctrl+C stops it.");
                stop.Wait();
            }

            Console.WriteLine("CentralServer stand-in stopped.");
            return 0;
        }
    }
}

// Stand-in for the desktop client that the updater closes and starts again.
// Each start appends a line to ClientStarted.txt in its own folder, so that a run can see it.
using System;
using System.IO;
using System.Reflection;

namespace PrinoNor.Updater.Stubs
{
    class Client
    {
        static void Main(string[] args)
        {
            string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            File.AppendAllText(Path.Combine(folder, "ClientStarted.txt"), "Client started " + DateTime.Now.ToString("o") + Environment.NewLine);
        }
    }
}

// Stand-in for elementclient.exe, the game client: a host program that is not rebuilt here.
// It only writes its command line and working directory to chay.txt in the working directory,
// so that a start by the launcher can be checked, and exits.
using System;
using System.IO;

namespace Evlevan
{
    static class ChuongTrinh
    {
        static void Main(string[] args)
        {
            string tep = Path.Combine(Environment.CurrentDirectory, "chay.txt");
            File.WriteAllText(tep + ".tam", string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
            if (File.Exists(tep)) File.Delete(tep);
            File.Move(tep + ".tam", tep);
        }
    }
}

// Stand-in for the D7871 installer that the update server hands out: it installs nothing, it only
// records that it ran, with a line in D7871Setup.log in its working folder.
using System;
using System.IO;

class D7871Setup {
    static void Main() {
        File.AppendAllText("D7871Setup.log", "D7871Setup ran " + DateTime.Now + Environment.NewLine);
    }
}

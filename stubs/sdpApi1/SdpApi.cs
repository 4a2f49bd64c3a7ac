// Stand-in for the board maker's SDP API (sdpApi1.dll) and for the SDP boards it reaches over USB.
// The connected boards are the lines of the text file named by SDP_BOARDS, one board a line:
// name,type,major,minor,host,coderev,date,time. A firmware image's first line holds the last six fields.
using System;
using System.IO;
using System.Linq;

namespace sdpApi1
{
    public enum SdpControllerType { }

    public enum SdpApiWarn { SDP_NO_CONTROLLERS_FOUND }

    public class SdpApiWarnEx : Exception
    {
        public SdpApiWarnEx(SdpApiWarn warn, string message) : base(message) { }
    }

    public static class SdpManager
    {
        internal static string boardsFile { get { return Environment.GetEnvironmentVariable("SDP_BOARDS"); } }

        private static string[][] boards()
        {
            if (boardsFile == null || !File.Exists(boardsFile)) return new string[0][];
            return File.ReadAllLines(boardsFile).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).ToArray();
        }

        public static string[] findAllSDPs(SdpControllerType types)
        {
            return boards().Where(b => (int.Parse(b[1]) & (int)types) != 0).Select(b => b[0]).ToArray();
        }

        public static void connect(string name, out SdpBase sdp, int index)
        {
            sdp = new SdpBase(name, boards().First(b => b[0] == name).Skip(2).ToArray());
        }
    }

    public class SdpBase
    {
        internal readonly string name;
        private int major, minor, host, codeRev;
        private string date, time;

        internal SdpBase(string name, string[] firmware)
        {
            this.name = name;
            run(firmware);
        }

        // The board runs the firmware of these six fields; fields that don't parse throw.
        internal void run(string[] f)
        {
            int[] n = f.Take(4).Select(int.Parse).ToArray();
            date = f[4];
            time = f[5];
            major = n[0]; minor = n[1]; host = n[2]; codeRev = n[3];
        }

        public void readFirmwareVersion(out int major, out int minor, out int host, out int codeRev, out string date, out string time)
        {
            major = this.major; minor = this.minor; host = this.host; codeRev = this.codeRev; date = this.date; time = this.time;
        }

        public void flashLed1()
        {
            Console.WriteLine(name + ": LED1");
        }

        public void disconnect() { }

        // SDRAM only: the board runs the image until this process ends; its flash is untouched.
        public void programSdram(StreamReader image, bool verify, bool reset)
        {
            run(image.ReadLine().Split(','));
        }
    }

    public class SdpReserved
    {
        private readonly SdpBase sdp;
        private readonly string key;

        public SdpReserved(SdpBase sdp, string key)
        {
            this.sdp = sdp;
            this.key = key;
        }

        // Writes the image to the board's flash: its line in the boards file takes the image's firmware.
        public void updateSdpFlash(StreamReader image, bool verify, bool reset)
        {
            string[] lines = File.ReadAllLines(SdpManager.boardsFile);
            string firmware = image.ReadLine();
            sdp.run(firmware.Split(','));
            for (int i = 0; i < lines.Length; i++)
            {
                string[] b = lines[i].Split(',');
                if (b[0] == sdp.name) lines[i] = b[0] + "," + b[1] + "," + firmware;
            }
            File.WriteAllLines(SdpManager.boardsFile, lines);
        }
    }
}

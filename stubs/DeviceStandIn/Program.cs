// Stand-in for the measuring device: starts one StandInDevice on 127.0.0.1:<port>.
using System;
using System.Threading;

namespace DeviceStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            int oem = 100;
            string key = null;
            for (int index = 1; index + 1 < args.Length; index += 2)
            {
                if (args[index] == "--oem")
                {
                    oem = int.Parse(args[index + 1]);
                }
                else if (args[index] == "--key")
                {
                    key = args[index + 1];
                }
            }
            StandInDevice device = new StandInDevice(int.Parse(args[0]), oem, key);
            Console.WriteLine("device stand-in listening on 127.0.0.1:{0}", device.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

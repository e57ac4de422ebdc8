/*
 * Runs an echo from the named capture device for the given number of seconds: it starts the
 * service, optionally sets the volume, sleeps the main thread, then stops the service.
 */
using System;
using System.Threading;
using USBFM;

namespace Echo
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Echo <capture description> <seconds> [volume]");
                return;
            }
            DirectSoundMethods.InitEchoService(args[0]);
            if (args.Length > 2)
                DirectSoundMethods.Volume = int.Parse(args[2]);
            Console.WriteLine("Volume: " + DirectSoundMethods.Volume);
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1])));
            DirectSoundMethods.StopEchoService();
        }
    }
}

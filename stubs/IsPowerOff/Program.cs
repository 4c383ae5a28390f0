/*
 * Stand-in for IsPowerOff.exe, the device's power helper that BlueFriendWatch starts with the
 * scan cycle in seconds. These machines have no power states: every cycle it only checks that
 * living.liv, which the program keeps fresh while it watches, is still beside it, and ends once
 * it is gone.
 */
using System;
using System.IO;
using System.Threading;

namespace IsPowerOff
{
    static class Program
    {
        static void Main(string[] args)
        {
            string livingfile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "living.liv");
            int waittime = Convert.ToInt32(args[0]);
            do
            {
                Thread.Sleep(waittime * 1000);
            }
            while (File.Exists(livingfile));
        }
    }
}

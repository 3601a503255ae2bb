/*
 * Appends to a log file named data next to the executable, and runs the update and device restarts
 * only when the check reports wrong COM assignments.
 */
using System;

namespace DeviceSpace
{
    class Program
    {
        static void Main(string[] args)
        {
            string sfile = System.AppDomain.CurrentDomain.BaseDirectory + "data";
            using (System.IO.StreamWriter sw = System.IO.File.AppendText(sfile))
            {
                Device device = new Device(args,sw);
                if (device.ChkDevice())
                {
                    device.Update();
                    device.appendtxt("update done");
                }
            }
        }
    }
}

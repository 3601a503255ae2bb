/*
 * Checks and rewrites the COM port numbers that Windows assigns to a set of USB serial interfaces,
 * driven by the application's appSettings. The constructor copies every setting into apps and
 * keeps HKLM in rk[0]. ChkDevice reads the values under the seri key and returns true when their
 * count or their numbers differ from the expected sequence starting at comn. Update builds that
 * sequence, writes FriendlyName and PortName into each matching device instance through CommImp,
 * and restarts the ports and the USB device with devcon. Update relies on the nPort that ChkDevice
 * sets, so ChkDevice must run first.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Specialized;
using System.Configuration;

namespace DeviceSpace
{
    /// <summary>
    /// ChkDevice decides whether Update is needed, and appendtxt logs to the caller's writer.
    /// </summary>
    interface iDevice
    {
        bool ChkDevice();
        bool Update();
        void appendtxt(string s);
    }
    class Device : iDevice
    {
        /// <summary>
        /// Executable started from the application's base directory in Update to restart the ports
        /// and the USB device.
        /// </summary>
        private const string DEVC = "devcon";
        /// <summary>
        /// Default highest COM number, or lowest when dir is set; Update falls back to it when comn
        /// is missing or not positive.
        /// </summary>
        private const int  COMN = 7;
        /// <summary>
        /// Registry keys in use: [0] is HKLM, [1] the key being scanned, and [2] to [4] the device,
        /// instance and parameter keys opened by CommImp.
        /// </summary>
        RegistryKey[] rk;
        /// <summary>
        /// Maps a match index to the USB subkey name found by Update, which CommImp reads back.
        /// </summary>
        Dictionary<int,string> ps;
        Dictionary<string, string> apps;
        string[] mi;
        string[] args;
        string[] psn;
        System.IO.StreamWriter w; 
        /// <summary>
        /// When true the port numbers rise from comn instead of falling; once set it stays true.
        /// </summary>
        bool bdir = false;
        int comn = COMN;
        /// <summary>
        /// Count of registry values whose names contain the user setting, added to by ChkDevice.
        /// </summary>
        int devn = 0;
        /// <summary>
        /// Expected number of ports, taken from sers when positive; Update uses the value ChkDevice
        /// leaves here.
        /// </summary>
        int nPort = 3;

        public Device(string[] a,System.IO.StreamWriter w)
        {
            this.w = w;
            args = a;
            rk = new RegistryKey[10];
            mi = new string[10];
            ps = new Dictionary<int,string>();
            apps = new Dictionary<string, string>();
            rk[0] = Registry.LocalMachine;
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // Later lookups of required keys such as user, usb, usdev and dev throw
            // KeyNotFoundException if the entry is absent.
            foreach (string key in ConfigurationManager.AppSettings)
            {
                apps[key] = settings[key];
            }
        }
        public void appendtxt(string s)
        {
            // The writer belongs to the caller, which flushes and closes it.
            w.WriteLine($"{DateTime.Now} : {s}");
        }
        public bool ChkDevice() 
        {
            int j = 0;
            // Letters trimmed off both ends of a stored port name, so COM7 parses as 7.
            char[] cprefix = {'C', 'c', 'o', 'O', 'M', 'm' };
            string p = string.Empty;
            // A non-numeric comn or sers value makes int.Parse throw, while zero or negative
            // values keep the defaults.
            if (apps.ContainsKey("comn") && int.Parse(apps["comn"]) > 0)
            {
                comn = int.Parse(apps["comn"]);
            }
            if (apps.ContainsKey("dir") && apps["dir"].Contains("true"))
            {
                bdir = true;
            }
            if (apps.ContainsKey("sers") && int.Parse(apps["sers"]) > 0)
            {
                nPort = int.Parse(apps["sers"]);
            }
            if (apps.ContainsKey("seri"))
            {
                p = apps["seri"];
            }

            // If the key does not exist rk[1] is null, and the method reports that an update is
            // needed.
            rk[1] = rk[0].OpenSubKey(p);
            psn = new string[nPort];
            if (rk[1] != null)
            {
                foreach (string item in rk[1].GetValueNames())
                {
                    if (item.Contains(apps["user"]))
                    {
                        devn++;
                    }
                }
                //check device number
                if (devn != nPort)
                { 
                    rk[1].Close();
                    return true;
                }
                //check current COM is correct
                foreach (string name in rk[1].GetValueNames())
                {
                    // Values are read by the name user plus index (user0, user1, and so on), not
                    // by the enumerated name, so the enumeration only sets how many indices are
                    // checked.
                    if (name.Contains(apps["user"]))
                    {
                        psn[j] = (string)rk[1].GetValue(apps["user"] + j);
                        
                        // Example with comn 7: without dir the values must be COM7, COM6 and COM5,
                        // and with dir COM7, COM8 and COM9; the first mismatch returns true.
                        if (!bdir)
                        {
                            if (int.Parse(psn[j].Trim(cprefix)) == (comn - j)) { }
                            else 
                            { 
                                rk[1].Close();
                                return true; 
                            }
                        }
                        else
                        {
                            if (int.Parse(psn[j].Trim(cprefix)) == (comn + j)) { }
                            else
                            {
                                rk[1].Close();
                                return true;
                            }
                        }
                        j++;
                        if (j > nPort)
                        { 
                            break; 
                        }
                    }
                }
                rk[1].Close();
                // Every checked value matched the expected sequence, so no update is needed.
                return false;
            }
            return true; 
        }
        public bool Update()
        {
            int j = 0;
            string s = string.Empty;
            string[] smi = null;
            string[] scom = null;
            string vid_def = "2F7C";
            string pid_def = "6004";
            // Subkeys of the usb setting under HKLM are the device entries matched below.
            rk[1] = rk[0].OpenSubKey(apps["usb"]);

            if (apps.ContainsKey("min"))
            {
                s = apps["min"]; 
                if (s.Count() > 0)
                {
                    // Each entry of min is the digit after MI_0 for the match with the same index;
                    // for example, min 2,3 requires MI_02 and then MI_03.
                    smi = apps["min"].Split(new char[] { ',' });
                }
            }
            if (apps.ContainsKey("comn") && int.Parse(apps["comn"]) > 0)
            {
                comn = int.Parse(apps["comn"]);
            }
            else
            {
                comn = COMN;
            }
            if (apps.ContainsKey("dir") && apps["dir"].Contains("true"))
            {
                bdir = true;
            }
            s = string.Empty;
            j = 0;
            // Builds the target names in the same order ChkDevice checks them; with comn 7, three
            // ports and no dir this gives COM7,COM6,COM5.
            for (; j < nPort; j++)
            {
                if (!bdir)
                {
                    s += "COM" + (comn - j);
                    if ((nPort - j) > 1) { s += ","; }
                }
                else
                {
                    s += "COM" + (comn + j);
                    if ((nPort - j) > 1) { s += ","; }
                }
            }
            scom = s.Split(new char[] { ',' });
            // The "vid" and "pid" settings only need to appear somewhere in the subkey name.
            if (apps.ContainsKey("vid"))
            {
                vid_def = apps["vid"];
            }
            if (apps.ContainsKey("pid"))
            {
                pid_def = apps["pid"];
            }
            j = 0;
            // Matches take indices in the order the subkeys are enumerated, and the jth match gets
            // scom[j]; matches after nPort are ignored.
            foreach (string name in rk[1].GetSubKeyNames())
            {

                if (j < nPort)
                {
                    if (smi != null)
                    {
                        if (name.Contains(pid_def) && name.Contains(vid_def) && name.Contains("MI_0" + smi[j]))
                        {
                            ps[j] = name;
                            CommImp(j, scom[j]);
                            j++;
                        }
                    }
                    else
                    {
                        // Without min, any interface subkey qualifies unless its name contains _00
                        // or _01.
                        if (name.Contains(pid_def) && name.Contains(vid_def) && name.Contains("MI") && !name.Contains("_00") && !name.Contains("_01"))
                        {
                            ps[j] = name;
                            CommImp(j, scom[j]);
                            j++;
                        }
                    }
                }
            }
            rk[1].Close();
            string devcon = System.AppDomain.CurrentDomain.BaseDirectory + DEVC;
            // Process.Start does not wait for exit, so the one-second sleep is the only gap
            // between restarting the ports class and restarting the USB devices with this vid.
            Process.Start(devcon, "restart =ports");
            System.Threading.Thread.Sleep(1000);
            Process.Start(devcon, "restart USB\\VID_" + vid_def + "*");
            return true;
        }
        ~Device()
        {
            ps = null;
            psn = null;
            mi = null;
            rk = null;
        }
        private void CommImp(int i, string sc)
        {
            // The path is joined by plain concatenation, so the usb setting must end in a
            // backslash to reach the subkey that Update found.
            rk[2] = rk[0].OpenSubKey(apps["usb"] + ps[i]);
            foreach (string instance in rk[2].GetSubKeyNames())
            {
                try
                {
                    // Opened writable under HKLM, so the process needs rights to change these
                    // keys; a failure in one instance is logged and the loop moves on to the next.
                    rk[3] = rk[2].OpenSubKey(instance, true);
                    // FriendlyName becomes the usdev setting followed by the port in brackets,
                    // such as name (COM7), and PortName under the dev subkey gets the bare port.
                    rk[3].SetValue("FriendlyName",apps["usdev"] + " (" + sc+")");
                    rk[4] = rk[3].OpenSubKey(apps["dev"], true);
                    rk[4].SetValue("PortName", sc);
                    rk[4].Close();
                    rk[3].Close();
                }
                catch (Exception e)
                {
                    string s = String.Format("{0} Exception caught.", e);
                    appendtxt(s);
                    Console.WriteLine(s);
                    rk[4]?.Close();
                    rk[3]?.Close();
                }
            }
            rk[2].Close();
        }
    }
}

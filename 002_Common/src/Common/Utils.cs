/*
 * Static helpers for a desktop client. They derive a stable machine identifier from hardware data,
 * look up the local IPv4 address, format byte counts, hash files and strings, encrypt strings with
 * a fixed symmetric key, check IPv4 text, and move or restore a native window through user32
 * calls. GenerateMachineCode is the only member with shared state: it reads and writes
 * AppMachineCode and FeatureCodes in Settings.Default, so its result persists across runs. The
 * window helpers take a raw handle from the caller and report nothing back except
 * GetVncWindowState.
 */
using WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Data;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using Common.Properties;

namespace Common
{
    public class Utils
    {
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool rePaint);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetWindowText(IntPtr hWnd, string title);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr Hwnd);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        /// <summary>
        /// Gathers CPU ProcessorId, disk Model and MAC strings, hashes them into 32 uppercase hex
        /// characters, and compares the result with the saved AppMachineCode. The saved code is
        /// kept when the CPU and disk strings match the saved ones and the MAC sets differ only by
        /// added or removed adapters. When no hardware value can be read, it returns the saved code
        /// or a persisted random "GUID-" value.
        /// </summary>
        public static string GenerateMachineCode()
        {
            string info;

            List<string> listCPUInfo = new List<string>();
            // A failing WMI query is swallowed and leaves its list empty, so the other categories
            // still contribute.
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_Processor");
                foreach (ManagementObject item in managementClass.GetInstances().Cast<ManagementObject>())
                {
                    if (item.GetPropertyValue("ProcessorId") != null)
                    {
                        info = item.GetPropertyValue("ProcessorId").ToString().Trim();
                        if (!string.IsNullOrEmpty(info))
                        {
                            listCPUInfo.Add(info);
                        }
                    }
                }
            }
            catch { }
            // Sorting makes the joined string independent of enumeration order, so the same
            // hardware always yields the same hash input.
            listCPUInfo.Sort();
            string cpuInfo = string.Join(";", listCPUInfo).TrimEnd(';');

            List<string> listHardDiskInfo = new List<string>();
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_DiskDrive");
                foreach (ManagementObject item in managementClass.GetInstances().Cast<ManagementObject>())
                {
                    if (item.GetPropertyValue("Model") != null)
                    {
                        info = item.GetPropertyValue("Model").ToString().Trim();
                        if (!string.IsNullOrEmpty(info))
                        {
                            listHardDiskInfo.Add(info);
                        }
                    }
                }
            }
            catch { }
            listHardDiskInfo.Sort();
            string hardDiskInfo = string.Join(";", listHardDiskInfo).TrimEnd(';');

            List<string> listMacInfo = new List<string>();
            try
            {
                NetworkInterface[] NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface NInterface in NetworkInterfaces)
                {
                    // An interface with an empty physical address produces an empty string and is
                    // skipped, so it never enters the MAC list.
                    if (NInterface.GetPhysicalAddress() != null)
                    {
                        info = NInterface.GetPhysicalAddress().ToString().ToUpper();
                        if (!string.IsNullOrEmpty(info))
                        {
                            listMacInfo.Add(info);
                        }
                    }
                }
            }
            catch { }
            listMacInfo.Sort();
            string macInfo = string.Join(";", listMacInfo).TrimEnd(';');

            // The hash input lists CPU values first, then disks, then MACs. Changing this order
            // changes every generated code.
            List<string> listFeatureInfo = new List<string>();
            listFeatureInfo.AddRange(listCPUInfo);
            listFeatureInfo.AddRange(listHardDiskInfo);
            listFeatureInfo.AddRange(listMacInfo);

            string appMachineCode = Settings.Default.AppMachineCode;

            bool regenerateFeatureCode = false;
            string machineCode;
            // With no readable hardware, the saved code wins. A random code is generated only when
            // nothing is saved, and it is persisted so later calls return the same value.
            if (listFeatureInfo.Count == 0)
            {
                if (!string.IsNullOrEmpty(appMachineCode))
                {
                    machineCode = appMachineCode;
                }
                else
                {
                    machineCode = "GUID-" + Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                    regenerateFeatureCode = true;
                }
            }
            else
            {
                // For example, one CPU "ABC", one disk "XYZ" and no MACs give the hash input
                // "ABC;XYZ".
                info = string.Join(";", listFeatureInfo).TrimEnd(';');
                MD5CryptoServiceProvider MD5CSP = new MD5CryptoServiceProvider();
                byte[] bytes = MD5CSP.ComputeHash(Encoding.Default.GetBytes(info));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                machineCode = builder.ToString().ToUpper();

                // On a first run nothing is saved, so the new hash and its feature strings are
                // stored.
                if (string.IsNullOrEmpty(appMachineCode))
                {
                    regenerateFeatureCode = true;
                }
                else if (appMachineCode != machineCode)
                {
                    // The hash differs from the saved code, so each category is compared against
                    // FeatureCodes, which is stored as "cpu|disk|mac".
                    string savedCPUInfo = "";
                    string savedHardDiskInfo = "";
                    string savedMacInfo = "";
                    // If FeatureCodes has fewer than three '|' parts, the parts read before the
                    // exception are kept and the rest stay empty.
                    try
                    {
                        string[] strArr = Settings.Default.FeatureCodes.Split('|');
                        savedCPUInfo = strArr[0];
                        savedHardDiskInfo = strArr[1];
                        savedMacInfo = strArr[2];
                    }
                    catch { }

                    // Any change in the CPU or disk string forces a new code.
                    regenerateFeatureCode = (cpuInfo != savedCPUInfo || hardDiskInfo != savedHardDiskInfo);
                    if (!regenerateFeatureCode)
                    {
                        List<string> listMin, listMax;
                        // The list with the shorter joined MAC string must be fully contained in
                        // the other list. For example, saved "A;B" and current "A" keeps the old
                        // code. An empty saved string splits into one empty item, which is never
                        // in the filtered current list, so it forces regeneration.
                        if (savedMacInfo.Length > macInfo.Length)
                        {
                            listMin = listMacInfo;
                            listMax = savedMacInfo.Split(';').ToList();
                        }
                        else
                        {
                            listMin = savedMacInfo.Split(';').ToList();
                            listMax = listMacInfo;
                        }
                        foreach (string subItem in listMin)
                        {
                            if (!listMax.Contains(subItem))
                            {
                                regenerateFeatureCode = true;
                                break;
                            }
                        }

                        // Only the MAC set changed by adding or removing adapters, so the old code
                        // is returned and the stored feature strings are left unchanged.
                        if (!regenerateFeatureCode)
                        {
                            machineCode = appMachineCode;
                        }
                    }
                }
            }

            // The code and the per-category strings are saved together so that the next call
            // compares against this hardware.
            if (regenerateFeatureCode)
            {
                Settings.Default.AppMachineCode = machineCode;
                Settings.Default.FeatureCodes = cpuInfo + "|" + hardDiskInfo + "|" + macInfo;
                Settings.Default.Save();
            }

            return machineCode;
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet. It only makes the OS choose a route and local
        /// IPv4 address, so LocalEndPoint reports the interface used for outbound traffic.
        /// Exceptions from Connect reach the caller.
        /// </summary>
        public static string GetLocalIP()
        {
            string localIP;
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect("8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                localIP = endPoint.Address.ToString();
            }
            return localIP;
        }

        /// <summary>
        /// Divides by 1024 at each step. Values below 1 KB print as unpadded bytes. Larger values
        /// get two decimals, left-padded to 7 characters for column alignment: 1536 gives "   1.50
        /// KB". Anything above the MB range stays in GB, so 2 TB prints "2048.00 GB".
        /// </summary>
        public static string ConvertFileSizeToFriendly(long size)
        {
            if (size < 1024)
            {
                return $"{size} B"; // 小于1KB时直接显示字节
            }
            else
            {
                double s = size;
                s /= 1024;
                if (s < 1024)
                {
                    return $"{s:F2}".PadLeft(7) + " KB"; // 保留两位小数
                }
                else
                {
                    s /= 1024;
                    if (s < 1024)
                    {
                        return $"{s:F2}".PadLeft(7) + " MB";
                    }
                    else
                    {
                        s /= 1024;
                        return $"{s:F2}".PadLeft(7) + " GB";
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a missing file instead of throwing, so callers must treat ""
        /// as "no file". The file is read in 16 KB blocks, so large files are never loaded whole,
        /// and the result is 32 uppercase hex characters.
        /// </summary>
        public static string GenerateFileMD5(string filename)
        {
            if (!File.Exists(filename))
            {
                return "";
            }

            int BUFFER_SIZE = 16384;
            byte[] buffer = new byte[BUFFER_SIZE];
            Stream inputStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            HashAlgorithm hashAlgorithm = new MD5CryptoServiceProvider();
            int readLen;
            byte[] output = new byte[BUFFER_SIZE];

            while ((readLen = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // TransformBlock copies the input into output. That buffer exists only because the
                // call needs a target of matching size.
                hashAlgorithm.TransformBlock(buffer, 0, readLen, output, 0);
            }
            // An empty final block completes the hash; Hash can only be read after this call.
            hashAlgorithm.TransformFinalBlock(buffer, 0, 0);

            // BitConverter produces "AB-CD-..."; removing the dashes leaves plain uppercase hex.
            string md5 = BitConverter.ToString(hashAlgorithm.Hash).Replace("-", "");
            hashAlgorithm.Clear();
            inputStream.Close();
            return md5;
        }

        // Placeholder; supply the real key.
        private static readonly byte[] KEY = new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };
        /// <summary>
        /// The key and IV are each 8 bytes, the sizes DES requires. Both methods use the same pair,
        /// so only text produced by DesEncrypt decrypts correctly.
        /// </summary>
        private static readonly byte[] IV = new byte[] { 63, 132, 81, 36, 101, 24, 113, 9 };

        /// <summary>
        /// Encrypts the Encoding.Default bytes with the provider's default CBC mode and PKCS7
        /// padding. The ciphertext is always a multiple of 8 bytes before Base64 encoding.
        /// </summary>
        public static string DesEncrypt(string clearText)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.Default.GetBytes(clearText);
            des.Key = KEY;
            des.IV = IV;
            MemoryStream mStream = new MemoryStream();
            CryptoStream cStream = new CryptoStream(mStream, des.CreateEncryptor(), CryptoStreamMode.Write);
            cStream.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock writes the padded last block. Without it, the memory stream would
            // lack the final ciphertext block.
            cStream.FlushFinalBlock();
            return Convert.ToBase64String(mStream.ToArray());
        }

        /// <summary>
        /// Reverses DesEncrypt. Input that is not valid Base64, or not produced with this key and
        /// IV, typically fails with an exception here rather than returning text.
        /// </summary>
        public static string DesDecrypt(string encryptedText)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider() { Key = KEY, IV = IV };
            MemoryStream mStream = new MemoryStream();
            CryptoStream cStream = new CryptoStream(mStream, des.CreateDecryptor(), CryptoStreamMode.Write);
            byte[] inputByteArray = Convert.FromBase64String(encryptedText);
            cStream.Write(inputByteArray, 0, inputByteArray.Length);
            cStream.FlushFinalBlock();
            // Decoding uses Encoding.Default to mirror DesEncrypt. A round trip between machines
            // with different code pages can therefore alter non-ASCII text.
            return Encoding.Default.GetString(mStream.ToArray());
        }

        /// <summary>
        /// Hashes the UTF-8 bytes, unlike the Encoding.Default used by the DES helpers, and returns
        /// 32 uppercase hex characters.
        /// </summary>
        public static string Md5Encrypt(string input)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            var data = Encoding.UTF8.GetBytes(input);
            var md5bytes = md5.ComputeHash(data);
            return BitConverter.ToString(md5bytes).Replace("-", "");
        }

        public static bool IsValidIP(string ip)
        {
            return Regex.IsMatch(ip, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
        }

        /// <summary>
        /// Command 1 is SW_SHOWNORMAL, which restores a minimized window before it is brought to
        /// the front. ShowWindowAsync does not wait for the window's own thread.
        /// </summary>
        public static void ActiveVncWindow(IntPtr hWnd)
        {
            ShowWindowAsync(hWnd, 1);
            SetForegroundWindow(hWnd);
        }

        public static void SetVncWindowTitle(IntPtr hWnd, string title)
        {
            try
            {
                SetWindowText(hWnd, title);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Restoring first makes MoveWindow apply to the normal bounds rather than a minimized or
        /// maximized placement. The window is then raised.
        /// </summary>
        public static void SetVncWindowLocationAndSize(IntPtr hWnd, int x, int y, int width, int height)
        {
            try
            {
                ShowWindowAsync(hWnd, 1);
                MoveWindow(hWnd, x, y, width, height, true);
                SetForegroundWindow(hWnd);
            }
            catch (Exception e)
            {
            }
        }

        public enum WindowState { Unknown, Minimized, Normal, Maximized }

        /// <summary>
        /// The outputs are zero unless the state is Normal, and minimized is checked before
        /// maximized. Size comes from the screen rectangle: Left 100 and Right 900 give width 800.
        /// </summary>
        public static WindowState GetVncWindowState(IntPtr hWnd, out int x, out int y, out int width, out int height)
        {
            x = y = width = height = 0;
            try
            {
                if (IsIconic(hWnd))
                {
                    return WindowState.Minimized;
                }
                else if (IsZoomed(hWnd))
                {
                    return WindowState.Maximized;
                }
                else
                {
                    RECT rect = new RECT();
                    GetWindowRect(hWnd, ref rect);
                    x = rect.Left;
                    y = rect.Top;
                    width = rect.Right - rect.Left;
                    height = rect.Bottom - rect.Top;
                    return WindowState.Normal;
                }
            }
            catch (Exception)
            {
                return WindowState.Unknown;
            }
        }

        /// <summary>
        /// Unknown falls into the default branch and is treated like Normal.
        /// </summary>
        public static void SetVncWindowState(IntPtr hWnd, WindowState state)
        {
            const int SW_SHOWMINIMIZED = 2;
            const int SW_MAXIMIZE = 3;
            const int SW_SHOWNORMAL = 1;

            try
            {
                switch (state)
                {
                    case WindowState.Minimized:
                        ShowWindowAsync(hWnd, SW_SHOWMINIMIZED);
                        break;
                    case WindowState.Maximized:
                        ShowWindowAsync(hWnd, SW_MAXIMIZE);
                        break;
                    default:
                        ShowWindowAsync(hWnd, SW_SHOWNORMAL);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sequential layout keeps the Left, Top, Right, Bottom field order that GetWindowRect
        /// marshals into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}

/*
 * Reads the current Wi-Fi state through the native WLAN API and returns it as a WifiInfo. Query
 * opens one client handle on first use and keeps it in a static field for later calls, with a lock
 * serializing all access to it. It enumerates adapters and prefers a connected one. It then reads
 * the connection attributes, channel and RSSI from native buffers at fixed byte offsets, freeing
 * each buffer after use. Any failure returns whatever fields were filled so far.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace MelvoRia
{
    public static class Wlan
    {
        /// <summary>
        /// Opcodes passed to WlanQueryInterface for the connection attributes, the channel number
        /// and the RSSI value.
        /// </summary>
        const int OpCurrentConnection = 7, OpChannel = 8, OpRssi = 0x10000102;
        /// <summary>
        /// Opened lazily by Query and reused afterwards. It is reset to zero when opening fails, so
        /// the next call tries again.
        /// </summary>
        static IntPtr handle = IntPtr.Zero;
        static readonly object sync = new object();

        [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(uint ver, IntPtr res, out uint negotiated, out IntPtr handle);
        [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(IntPtr handle, IntPtr res);
        [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(IntPtr handle, IntPtr res, out IntPtr list);
        [DllImport("wlanapi.dll")] static extern int WlanQueryInterface(IntPtr handle, ref Guid iface, int opcode, IntPtr res, out int size, out IntPtr data, IntPtr valueType);
        [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(IntPtr p);

        /// <summary>Starea actuală a Wi-Fi.</summary>
        public static WifiInfo Query()
        {
            var info = new WifiInfo();
            lock (sync)
            {
                try
                {
                    // The handle is opened once, requesting client version 2. A failed open
                    // returns info with Found still false.
                    if (handle == IntPtr.Zero)
                    {
                        uint neg;
                        if (WlanOpenHandle(2, IntPtr.Zero, out neg, out handle) != 0) { handle = IntPtr.Zero; return info; }
                    }

                    IntPtr raw;
                    if (WlanEnumInterfaces(handle, IntPtr.Zero, out raw) != 0) return info;
                    try
                    {
                        // The list buffer starts with the interface count. Records follow after an
                        // 8-byte header, 532 bytes each, with the GUID at the record start and the
                        // adapter name at offset 16.
                        int count = Marshal.ReadInt32(raw, 0);
                        Guid chosen = Guid.Empty;
                        string chosenName = "";
                        bool chosenConn = false;

                        for (int i = 0; i < count; i++)
                        {
                            IntPtr item = new IntPtr(raw.ToInt64() + 8 + (long)i * 532);
                            var guid = (Guid)Marshal.PtrToStructure(item, typeof(Guid));
                            string name = Marshal.PtrToStringUni(new IntPtr(item.ToInt64() + 16));
                            int state = Marshal.ReadInt32(item, 528);   // 1 = conectat
                            bool conn = state == 1;
                            // The first adapter is taken, then replaced by the first connected one
                            // if it is not connected itself. For adapters [A off, B on, C on] the
                            // choice is B.
                            if (chosen == Guid.Empty || (conn && !chosenConn))
                            {
                                chosen = guid; chosenName = name ?? ""; chosenConn = conn;
                            }
                        }
                        if (chosen == Guid.Empty) return info;

                        info.Found = true;
                        info.Adapter = chosenName;
                        info.Connected = chosenConn;
                        // A disconnected adapter yields Found, Adapter and Connected but no
                        // network details.
                        if (!chosenConn) return info;

                        // rețeaua curentă
                        IntPtr dataPtr;
                        int dsize;
                        int qr = WlanQueryInterface(handle, ref chosen, OpCurrentConnection, IntPtr.Zero, out dsize, out dataPtr, IntPtr.Zero);
                        // When the call is refused, AccessDenied is set and the remaining queries
                        // are skipped.
                        if (qr == 5) { info.AccessDenied = true; return info; }   // ERROR_ACCESS_DENIED
                        if (qr == 0 && dataPtr != IntPtr.Zero)
                        {
                            try
                            {
                                // A length outside 1 to 32 leaves Ssid unset. Otherwise the bytes
                                // are decoded as UTF-8.
                                int len = Marshal.ReadInt32(dataPtr, 520);          // SSID length
                                if (len > 0 && len <= 32)
                                {
                                    var buf = new byte[len];
                                    Marshal.Copy(new IntPtr(dataPtr.ToInt64() + 524), buf, 0, len);
                                    info.Ssid = Encoding.UTF8.GetString(buf);
                                }
                                var bssid = new byte[6];
                                Marshal.Copy(new IntPtr(dataPtr.ToInt64() + 560), bssid, 0, 6);
                                info.Bssid = BitConverter.ToString(bssid).Replace('-', ':').ToLowerInvariant();
                                // An all-zero BSSID is reported as empty.
                                if (info.Bssid == "00:00:00:00:00:00") info.Bssid = "";
                                info.Phy = PhyName(Marshal.ReadInt32(dataPtr, 568));
                                info.Signal = Marshal.ReadInt32(dataPtr, 576);       // %
                                // The native rates are divided by 1000 with integer division, so
                                // 866700 becomes 866.
                                info.RxMbps = Marshal.ReadInt32(dataPtr, 580) / 1000;
                                info.TxMbps = Marshal.ReadInt32(dataPtr, 584) / 1000;
                            }
                            finally { WlanFreeMemory(dataPtr); }
                        }

                        // canal
                        if (WlanQueryInterface(handle, ref chosen, OpChannel, IntPtr.Zero, out dsize, out dataPtr, IntPtr.Zero) == 0 && dataPtr != IntPtr.Zero)
                        {
                            info.Channel = Marshal.ReadInt32(dataPtr);
                            WlanFreeMemory(dataPtr);
                            // Channels 1 to 14 map to "2,4 GHz" and 15 to 177 map to "5 GHz";
                            // channel 36, for example, gives "5 GHz". Any other value leaves Band
                            // empty.
                            info.Band = info.Channel >= 1 && info.Channel <= 14 ? "2,4 GHz"
                                      : info.Channel > 14 && info.Channel <= 177 ? "5 GHz" : "";
                        }
                        // RSSI în dBm
                        if (WlanQueryInterface(handle, ref chosen, OpRssi, IntPtr.Zero, out dsize, out dataPtr, IntPtr.Zero) == 0 && dataPtr != IntPtr.Zero)
                        {
                            info.Rssi = Marshal.ReadInt32(dataPtr);
                            WlanFreeMemory(dataPtr);
                        }
                    }
                    finally { WlanFreeMemory(raw); }
                }
                catch { }
            }
            return info;
        }

        /// <summary>
        /// Maps the PHY type number from the connection attributes to a display label. Unlisted
        /// values give an empty string.
        /// </summary>
        static string PhyName(int t)
        {
            switch (t)
            {
                case 4: return "802.11a";
                case 5: return "802.11b";
                case 6: return "802.11g";
                case 7: return "Wi-Fi 4 (n)";
                case 8: return "Wi-Fi 5 (ac)";
                case 10: return "Wi-Fi 6 (ax)";
                case 11: return "Wi-Fi 7 (be)";
                default: return "";
            }
        }
    }
}

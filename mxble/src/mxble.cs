using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

// Bluetooth support for the board configuration tool.
//
// mxble scan [seconds]         -> local Bluetooth advertisers: NUS service or name "mX-*"
//                                 lines: "<mac>|<name>|<rssi>"
// mxble findwifi [port]        -> hosts on the local /24 networks answering on the Wi-Fi bridge port
//                                 lines: "<ip>|<answer>"
// mxble bridge target port     -> TCP 127.0.0.1:port <-> Bluetooth NUS.
//                                 target is the 12-digit MAC address or the advertised name ("mX-XXXXXX").
//                                 What the program sends goes to the board through Bluetooth,
//                                 what comes from the board goes to the program.
// A debug log of the traffic goes to %TEMP%\mxble_log.txt (if MXBLE_LOG exists).

static class MxBle {
    static readonly Guid NusService = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
    static readonly Guid NusRx = new Guid("6E400002-B5A3-F393-E0A9-E50E24DCCA9E"); // write -> board
    static readonly Guid NusTx = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"); // notify <- board

    // Debug log and status file
    static readonly string logFile = Environment.GetEnvironmentVariable("MXBLE_LOG") == null
        ? null : Path.Combine(Path.GetTempPath(), "mxble_log.txt");

    static void Log(string m)
    {
        if (logFile == null) return;
        // The lock serializes appends from the notification thread and the main thread. Write
        // errors are ignored so logging never stops the bridge.
        try { lock (logFile) File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m + "\r\n"); }
        catch { }
    }

    static string statusFile;

    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                Console.WriteLine("ERR: usage: mxble scan [seconds] | bridge <name-or-address> <port>");
                return 2;
            }
            switch (args[0].ToLowerInvariant())
            {
                case "scan":
                    // Default scan time is 5 seconds, and unparsable arguments fall back to the
                    // defaults.
                    return Scan(args.Length > 1 ? ToInt(args[1], 5) : 5);
                case "findwifi":
                    return FindWifi(args.Length > 1 ? ToInt(args[1], 8765) : 8765);
                case "bridge":
                    if (args.Length < 3) { Console.WriteLine("ERR: usage: mxble bridge <name-or-address> <port>"); return 2; }
                    return Bridge(args[1], ToInt(args[2], 8766));
                default:
                    Console.WriteLine("ERR: unknown command " + args[0]);
                    return 2;
            }
        }
        catch (Exception e)
        {
            // Usually the actual message hides inside several levels of exception:
            // AggregateException (winrt async) wrapping the Windows Runtime error.
            string msg = Root(e).Message;
            // Only Bridge sets statusFile, so scan and findwifi errors go to the console alone.
            if (statusFile != null) Status("ERR: " + msg);
            Console.WriteLine("ERR: " + msg);
            return 1;
        }
    }

    /// <summary>
    /// Returns the innermost exception, which holds the Windows Runtime message.
    /// </summary>
    static Exception Root(Exception e)
    {
        while (e.InnerException != null) e = e.InnerException;
        return e;
    }

    static int ToInt(string s, int fallback) { int v; return int.TryParse(s, out v) ? v : fallback; }

    // Connection status for the configuration tool: it reads the file to know when the BLE link is ready.
    // Content: "STARTING" (resolving/waiting), "OK" (ready to use), "ERR: <message>" (failed).
    static void Status(string s)
    {
        try { File.WriteAllText(statusFile, s); } catch { }
    }

    // 48-bit MAC address -> "AA:BB:CC:DD:EE:FF"
    static string Mac(ulong addr)
    {
        // X12 pads to 12 hex digits. For example, 0x1A2B3C becomes 00:00:00:1A:2B:3C.
        string h = addr.ToString("X12");
        return h.Substring(0, 2) + ":" + h.Substring(2, 2) + ":" + h.Substring(4, 2) + ":" + h.Substring(6, 2) + ":" + h.Substring(8, 2) + ":" + h.Substring(10, 2);
    }

    static bool TryMac(string s, out ulong addr)
    {
        // Accepts colon or dash separators. Any 12-hex-digit target is taken as an address, never
        // as a name.
        s = s.Replace(":", "").Replace("-", "");
        addr = 0;
        return s.Length == 12 && ulong.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out addr);
    }

    // Listen to advertisements for a few seconds and return { mac -> name/signal }
    class Found { public string Name = ""; public short Rssi; public bool Nus; }

    /// <summary>
    /// Blocks for the full listening time and returns every advertiser heard, keyed by address.
    /// </summary>
    static Dictionary<ulong, Found> Listen(int seconds)
    {
        var found = new Dictionary<ulong, Found>();
        var w = new BluetoothLEAdvertisementWatcher();
        // Active scanning requests scan responses, which often carry the local name.
        w.ScanningMode = BluetoothLEScanningMode.Active;
        w.Received += delegate(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs e)
        {
            lock (found)
            {
                Found f;
                // Keeps one entry per address. Later advertisements overwrite RSSI but keep the
                // last non-empty name, because packets without a name do not clear it.
                if (!found.TryGetValue(e.BluetoothAddress, out f)) { f = new Found(); found[e.BluetoothAddress] = f; }
                f.Rssi = e.RawSignalStrengthInDBm;
                string n = e.Advertisement.LocalName;
                if (!string.IsNullOrEmpty(n)) f.Name = n;
                foreach (Guid g in e.Advertisement.ServiceUuids)
                    if (g == NusService) f.Nus = true;
            }
        };
        w.Start();
        Thread.Sleep(seconds * 1000);
        w.Stop();
        // Copied under the lock because Received may still fire while the watcher stops.
        lock (found) return new Dictionary<ulong, Found>(found);
    }

    // Lists the advertisers offering the NUS service or named "mX-*"
    static int Scan(int seconds)
    {
        foreach (var kv in Listen(seconds))
            if (kv.Value.Nus || kv.Value.Name.StartsWith("mX-", StringComparison.OrdinalIgnoreCase))
                Console.WriteLine(Mac(kv.Key) + "|" + kv.Value.Name + "|" + kv.Value.Rssi);
        return 0;
    }

    // --- LAN discovery -------------------------------------------------------
    // The board's Wi-Fi bridge listens on a TCP port (8765 by default).
    // Here it probes every host of each local /24 network and prints those that answer.
    static int FindWifi(int port)
    {
        // Up to 253 probes per interface run at once, each blocking a thread for up to about 2.2
        // s. Raising the minimum avoids the slow thread-pool ramp-up.
        ThreadPool.SetMinThreads(300, 300);
        var hosts = new List<string>();
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] b = ua.Address.GetAddressBytes();
                // Skips 169.x addresses.
                if (b[0] == 169) continue; // self-assigned link-local address
                // Host numbers 1 to 254, without the network and broadcast addresses, and skipping
                // this PC's own address.
                for (int i = 1; i < 255; i++)
                    if (i != b[3]) hosts.Add(b[0] + "." + b[1] + "." + b[2] + "." + i);
            }
        }
        var seen = new HashSet<string>();
        var tasks = new List<Task<string>>();
        foreach (string h in hosts)
            if (seen.Add(h)) tasks.Add(Probe(h, port));
        Task.WaitAll(tasks.ToArray());
        foreach (Task<string> t in tasks)
            if (t.Result != null) Console.WriteLine(t.Result);
        return 0;
    }

    // Checks a host: connects, sends a scan AUTH line and reports the first answer
    // ("BUSY" when the host accepts the connection but stays silent).
    static Task<string> Probe(string host, int port)
    {
        return Task.Run(delegate()
        {
            try
            {
                using (var c = new TcpClient())
                {
                    // Waits 700 ms for the connection. Disposing the client ends a connect still
                    // pending.
                    if (!c.ConnectAsync(host, port).Wait(700) || !c.Connected) return null;
                    c.NoDelay = true;
                    NetworkStream ns = c.GetStream();
                    byte[] o = Encoding.ASCII.GetBytes("AUTH mx-scan\n");
                    ns.Write(o, 0, o.Length);
                    ns.ReadTimeout = 1500;
                    var buf = new byte[32];
                    int n = 0;
                    // A read timeout or error leaves n at 0, which reports BUSY.
                    try { n = ns.Read(buf, 0, buf.Length); } catch { }
                    // Only the first up to 32 bytes of the answer are reported.
                    string ans = n > 0 ? Encoding.ASCII.GetString(buf, 0, n).Trim() : "BUSY";
                    return host + "|" + ans;
                }
            }
            catch { return null; }
        });
    }

    static ulong Resolve(string target)
    {
        ulong addr;
        if (TryMac(target, out addr)) return addr;
        // By name: try for a couple of listens before failing
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Two 4-second listens, so a name that is not found fails after about 8 s.
            Dictionary<ulong, Found> f = Listen(4);
            foreach (var kv in f)
                if (string.Equals(kv.Value.Name, target, StringComparison.OrdinalIgnoreCase)) return kv.Key;
        }
        throw new Exception("No Bluetooth device named '" + target + "' was found. " +
            "Is the Pico W switched on, with the Bluetooth agent (mx_pico_ble.py) running, and is it near the PC?");
    }

    // --- Bridge Bluetooth NUS <-> TCP ---------------------------------------

    static T Wait<T>(IAsyncOperation<T> op) { return op.AsTask().Result; }

    static int Bridge(string target, int port)
    {
        // The port is part of the file name, so bridges on different ports each have their own
        // status file.
        statusFile = Path.Combine(Path.GetTempPath(), "mxble_" + port + ".txt");
        Status("STARTING");
        ulong addr = Resolve(target);
        BluetoothLEDevice dev = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(addr));
        if (dev == null) throw new Exception("The Bluetooth device could not be opened. Is Bluetooth switched on in Windows?");

        // Uncached forces the services to be read from the device instead of the Windows cache.
        GattDeviceServicesResult sres = Wait(dev.GetGattServicesForUuidAsync(NusService, BluetoothCacheMode.Uncached));
        if (sres.Status != GattCommunicationStatus.Success || sres.Services.Count == 0)
            throw new Exception("The device does not offer the myFlowLab-X Bluetooth service. Is mx_pico_ble.py running on it?");
        GattDeviceService svc = sres.Services[0];
        GattCharacteristicsResult rxr = Wait(svc.GetCharacteristicsForUuidAsync(NusRx, BluetoothCacheMode.Uncached));
        GattCharacteristicsResult txr = Wait(svc.GetCharacteristicsForUuidAsync(NusTx, BluetoothCacheMode.Uncached));
        if (rxr.Characteristics.Count == 0 || txr.Characteristics.Count == 0)
            throw new Exception("The Bluetooth service of the board is incomplete.");
        GattCharacteristic rx = rxr.Characteristics[0];   // write (to board)
        GattCharacteristic tx = txr.Characteristics[0];   // notify (to PC)

        // Maximum payload per packet: 20 bytes with the default MTU, more if negotiated (up to 244).
        int chunk = 20;
        // If the session cannot be opened, the bridge still runs, but chunk stays at the safe 20
        // bytes.
        try
        {
            GattSession gs = Wait(GattSession.FromDeviceIdAsync(dev.BluetoothDeviceId));
            // Asks Windows to keep the link up while no traffic flows.
            gs.MaintainConnection = true;
            // The ATT header takes 3 bytes of every PDU, so the payload is MaxPduSize minus 3. For
            // example, a negotiated PDU of 247 gives 244 bytes, and the default 23 gives 20.
            if (gs.MaxPduSize > 23) chunk = gs.MaxPduSize - 3;
        }
        catch { }
        // Caps the payload at 244 bytes even if the session reports a larger PDU.
        if (chunk > 244) chunk = 244;
        Log("connected; packet payload = " + chunk + " bytes");

        // Local TCP server
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (Exception) { throw new Exception("The local port " + port + " is already in use (is another Bluetooth link still open?)."); }

        TcpClient client = null;
        NetworkStream net = null;
        object netLock = new object();
        bool ending = false;

        // Board -> PC through notifications of the TX characteristic
        tx.ValueChanged += delegate(GattCharacteristic s, GattValueChangedEventArgs e)
        {
            try
            {
                DataReader r = DataReader.FromBuffer(e.CharacteristicValue);
                byte[] data = new byte[r.UnconsumedBufferLength];
                r.ReadBytes(data);
                Log("board -> PC: " + data.Length + " bytes: " + Encoding.ASCII.GetString(data).Replace("\n", "\\n"));
                // Notifications that arrive before the program connects are dropped, because net
                // is still null.
                lock (netLock) { if (net != null) net.Write(data, 0, data.Length); }
            }
            catch { ending = true; }
        };
        // The handler is attached before notifications are switched on, so the first answers of
        // the board are not lost.
        GattCommunicationStatus sub = Wait(tx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
        if (sub != GattCommunicationStatus.Success) throw new Exception("Could not switch on the answers of the board (Bluetooth notifications).");
        dev.ConnectionStatusChanged += delegate(BluetoothLEDevice s, object e) { if (s.ConnectionStatus == BluetoothConnectionStatus.Disconnected) ending = true; };
        Log("notifications on; listening on port " + port);
        // OK is written only after notifications are on and the listener is started, so the tool
        // can connect as soon as it reads it.
        Status("OK");

        // Wait for the program to connect to the TCP server
        var wait = DateTime.UtcNow;
        while (!listener.Pending())
        {
            // Gives up after 30 s without a connection, or when the board disconnects. It returns
            // 3, and Cleanup deletes the status file.
            if ((DateTime.UtcNow - wait).TotalSeconds > 30 || ending) { Cleanup(dev, listener, null); return 3; }
            Thread.Sleep(50);
        }
        client = listener.AcceptTcpClient();
        Log("program connected");
        client.NoDelay = true;
        net = client.GetStream();

        var buf = new byte[1024];
        try
        {
            while (!ending)
            {
                // Poll reporting readable while Available is 0 means the peer closed the socket.
                // The 20000 µs (20 ms) timeout also paces this loop.
                if (!client.Connected || (client.Client.Poll(20000, SelectMode.SelectRead) && client.Available == 0)) break; // PC disconnected
                if (client.Available > 0)
                {
                    // Reads only what is already buffered, so Read does not block and "ending" is
                    // checked again on every pass.
                    int n = net.Read(buf, 0, Math.Min(buf.Length, client.Available));
                    if (n <= 0) break;
                    // Write to the board in bursts of <= chunk, with "Write Without Response".
                    int o = 0;
                    while (o < n)
                    {
                        int len = Math.Min(chunk, n - o);
                        var part = new byte[len];
                        Array.Copy(buf, o, part, 0, len);
                        GattCommunicationStatus st = Wait(rx.WriteValueAsync(part.AsBuffer(), GattWriteOption.WriteWithoutResponse));
                        Log("PC -> board: " + len + " bytes, status " + st);
                        if (st != GattCommunicationStatus.Success) { ending = true; break; }
                        // Advancing by chunk only overshoots n on the last piece, which ends the
                        // loop.
                        o += chunk;
                    }
                }
            }
        }
        catch { }

        Cleanup(dev, listener, client);
        return 0;
    }

    static void Cleanup(BluetoothLEDevice dev, TcpListener listener, TcpClient client)
    {
        // The client is closed before the listener and device, and the status file is deleted
        // last, so the tool does not see the file vanish while the link is still up.
        try { if (client != null) client.Close(); } catch { }
        try { listener.Stop(); } catch { }
        try { dev.Dispose(); } catch { }
        try { if (statusFile != null) File.Delete(statusFile); } catch { }
    }
}

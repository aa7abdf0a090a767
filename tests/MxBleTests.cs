/*
 * Drives mxble with a stubbed list of Bluetooth devices to check scan, bridging a TCP port through
 * a board, bridge errors, and the Wi-Fi search inside a network namespace. The stub list holds
 * three entries separated by semicolons, each with fields separated by '|'. Bridge reports
 * readiness or failure in a temp-folder status file named after its port. The tests poll that file
 * and expect it removed after a clean exit.
 */
using System.Net.Sockets;

public class MxBleTests
{
    /// <summary>
    /// Only Board has a fourth field, yet scan must list Named too and leave Kettle out.
    /// </summary>
    const string Board = "A1:B2:C3:D4:E5:F6|Board-7|-58|nus";
    /// <summary>
    /// Named's address has no colons, and scan is expected to print it split into colon-separated
    /// pairs.
    /// </summary>
    const string Named = "0A0B0C0D0E0F|mX-1A2B3C|-70|";
    const string Kettle = "11:22:33:44:55:66|Kettle|-80|";

    static Dictionary<string, string> Radio() => new() { ["STUB_BLE_DEVICES"] = Board + ";" + Named + ";" + Kettle };

    static string StatusFile(int port) => Path.Combine(Path.GetTempPath(), "mxble_" + port + ".txt");

    [Fact]
    public void ScanListsBoardsByServiceOrName()
    {
        var (exit, output) = Programs.Run("mxble", Radio(), "scan", "1");
        Assert.Equal(0, exit);
        Assert.Contains("A1:B2:C3:D4:E5:F6|Board-7|-58", output);
        Assert.Contains("0A:0B:0C:0D:0E:0F|mX-1A2B3C|-70", output);
        Assert.DoesNotContain("Kettle", output);
    }

    [Fact]
    public void BridgeByNameEchoesThroughTheBoard()
    {
        const int port = 18741;
        // A status file left by an earlier run could read "OK" before this bridge is ready, so it
        // is removed first.
        File.Delete(StatusFile(port));
        // The name is given as "board-7" for the device "Board-7", so the lookup is expected to
        // ignore case.
        var p = Programs.Start("mxble", Radio(), "bridge", "board-7", port.ToString());
        // Polls every 100 ms for up to 30 s until the status file reads "OK"; the assertion after
        // it then fails with the file's actual text.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!(File.Exists(StatusFile(port)) && File.ReadAllText(StatusFile(port)) == "OK") && DateTime.UtcNow < until) Thread.Sleep(100);
        Assert.Equal("OK", File.ReadAllText(StatusFile(port)));
        byte[] sent = System.Text.Encoding.ASCII.GetBytes("WIFI mX-1A2B3C secret-password-of-sixty-bytes 0123456789\n");
        var back = new MemoryStream();
        using (var c = new TcpClient("127.0.0.1", port))
        {
            c.GetStream().Write(sent);
            // Sets a 10 s timeout so a bridge that stops answering makes Read throw instead of
            // hanging the test.
            c.GetStream().ReadTimeout = 10000;
            // Reads in pieces until as many bytes have come back as were sent, since one Read may
            // return only part of the echo.
            var buf = new byte[256];
            while (back.Length < sent.Length) back.Write(buf, 0, c.GetStream().Read(buf));
        }
        Assert.Equal(sent, back.ToArray());
        // After the client disconnects, the bridge is expected to end by itself with exit code 0
        // and remove its status file.
        Assert.Equal(0, Programs.Finish(p).Exit);
        Assert.False(File.Exists(StatusFile(port)));
    }

    [Fact]
    public void BridgeFailsForAnUnknownNameOrABoardWithoutTheService()
    {
        var (exit, output) = Programs.Run("mxble", Radio(), "bridge", "mX-FFFFFF", "18742");
        Assert.Equal(1, exit);
        Assert.StartsWith("ERR: No Bluetooth device named 'mX-FFFFFF'", output);

        (exit, output) = Programs.Run("mxble", Radio(), "bridge", "0A:0B:0C:0D:0E:0F", "18743");
        // This address belongs to Named, which has no fourth field, so the bridge must refuse it
        // and write the same error into that port's status file.
        Assert.Equal(1, exit);
        Assert.StartsWith("ERR: The device does not offer", output);
        Assert.StartsWith("ERR: The device does not offer", File.ReadAllText(StatusFile(18743)));
    }

    /// <summary>
    /// findwifi probes every host of the local /24 networks, so it runs only inside a network namespace
    /// made here, with a listener for the board's Wi-Fi bridge; without the namespace the test fails.
    /// </summary>
    [Fact]
    public void FindWifiReportsTheBoardInsideANetworkNamespace()
    {
        const string script = """
            set -e; exec 2>&1
            ip link add mxa type veth peer name mxb
            ip addr add 10.77.0.1/24 dev mxa
            ip addr add 10.77.0.7/24 dev mxa
            ip link set lo up; ip link set mxa up; ip link set mxb up
            python3 -c "
            import socket
            s = socket.socket(); s.bind(('10.77.0.7', $1)); s.listen(8); s.settimeout(60)
            while True:
                c, _ = s.accept(); line = c.recv(64)
                if line.startswith(b'AUTH'): c.sendall(b'MXBOARD ready\n')
                c.close()
            " &
            trap "kill $!" EXIT
            until (exec 3<>/dev/tcp/10.77.0.7/$1) 2>/dev/null; do sleep 0.1; done
            dotnet exec "$2" findwifi $1
            """;
        // unshare -rn makes a new user namespace mapped to root plus an empty network namespace,
        // so the script can add interfaces without privileges.
        var psi = new System.Diagnostics.ProcessStartInfo("unshare") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Carriage returns are stripped for bash; "findwifi" becomes $0, the port $1 and the
        // program's path $2.
        foreach (string a in new[] { "-rn", "bash", "-c", script.Replace("\r", ""), "findwifi", "18765", Programs.Dll("mxble") }) psi.ArgumentList.Add(a);
        var p = System.Diagnostics.Process.Start(psi);
        var (exit, output) = Programs.Finish(p);
        // exec 2>&1 merges the script's errors into its output, so the message shows why the
        // namespace or findwifi failed.
        Assert.True(exit == 0, "the network namespace could not be made or findwifi failed: " + output);
        Assert.Equal("10.77.0.7|MXBOARD ready", output.Trim());
    }
}

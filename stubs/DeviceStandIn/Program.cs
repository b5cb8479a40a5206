// Stand-in for the digital load cell: not the device, only a plain replacement that answers the
// commands the program in src/ sends over a COM port, so that it can run without the hardware.
// Usage: DeviceStandIn <port>; then type a force in newtons, one number a line.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

int[] hz = { 1, 10, 50, 100 }; // output-rate codes 01..04
object gate = new object();
float force = 0;
float? peak = null, bottom = null;
int filter = 8, rate = 3;
bool streaming = false;

var port = new SerialPort(args[0], 38400, Parity.None, 8, StopBits.One) {
    Handshake = Handshake.None,
    NewLine = "\r\n",
};
port.Open();

string Hex(float value) => BitConverter.SingleToUInt32Bits(value).ToString("X8");

// Commands from the program, one a line; every answer starts with the command's four letters.
new Thread(() => {
    while (true) {
        string line = port.ReadLine();
        string cmd = line.Length >= 4 ? line.Substring(0, 4) : line;
        string arg = line.Length > 4 ? line.Substring(4) : "";
        lock (gate) {
            switch (cmd) {
                case "STOP": streaming = false; port.WriteLine("STOP"); break;
                case "RPRO": port.WriteLine($"RPRO{"DLC STAND-IN",-15}000500SI0000001{filter:D2}  N"); break;
                case "RSMR": port.WriteLine($"RSMR{rate:D2}"); break;
                case "RVER": port.WriteLine("RVER1.0"); break;
                case "RCFM": streaming = true; peak = bottom = null; break;
                case "RFPK": port.WriteLine("RFPK" + Hex(peak ?? force)); break;
                case "RFBT": port.WriteLine("RFBT" + Hex(bottom ?? force)); break;
                case "SDGF" when int.TryParse(arg, out int f): filter = f; port.WriteLine("SDGF"); break;
                case "SSMR" when int.TryParse(arg, out int r) && r >= 1 && r <= hz.Length: rate = r; port.WriteLine("SSMR"); break;
            }
        }
    }
}) { IsBackground = true }.Start();

// The stream: one RCFM line a period of the current output rate while streaming.
new Thread(() => {
    var clock = Stopwatch.StartNew();
    double next = 0;
    while (true) {
        lock (gate) {
            if (streaming) {
                peak = Math.Max(peak ?? force, force);
                bottom = Math.Min(bottom ?? force, force);
                port.WriteLine("RCFM" + Hex(force));
            }
            next += 1000.0 / hz[rate - 1];
        }
        double wait = next - clock.Elapsed.TotalMilliseconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
    }
}) { IsBackground = true }.Start();

// The force is what the user types; a line that is not a number is ignored.
string? input;
while ((input = Console.ReadLine()) != null) {
    if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float typed)) {
        lock (gate) force = typed;
    }
}

/*
 * Console example that opens SpiderClass on the serial port path given as the first argument and
 * prints each event it raises. It waits up to 3 s for IsActive, then posts a fixed series of
 * commands with a 200 ms pause after each one. It prints ComputeEqBW and closes the connection.
 * Before exiting it waits up to 3 s for IsActive to go false.
 */
using System;
using System.Threading;
using SpiderLibrary;

// Usage: dotnet run --project example -- /dev/pts/N
var spider = new SpiderClass();
spider.SerialStatusChanged += (s, e) => Console.WriteLine("Connected: " + spider.IsActive);
spider.GainSiChanged += (s, e) => Console.WriteLine("Si gain index: " + e.ReceivedData);
spider.GainInGaAsChanged += (s, e) => Console.WriteLine("InGaAs gain index: " + e.ReceivedData);
spider.GPIOStatusChanged += (s, e) => Console.WriteLine(
    $"GPIO directions {e.dir_GPIO1}{e.dir_GPIO2}{e.dir_GPIO3}, levels {e.status_GPIO1}{e.status_GPIO2}{e.status_GPIO3}");
spider.SerialPacketReceived += (s, e) =>
{
    Console.WriteLine($"Packet: Si gain {e.gain_index_Si}, InGaAs gain {e.gain_index_InGaAs}");
    for (int i = 0; i < 3; i++)
        Console.WriteLine($"  Si {e.Voltage_Si_array[i]:E4} V, InGaAs {e.Voltage_InGaAs_array[i]:E4} V");
};

spider.OpenConnection(args[0]);
// OpenConnection only starts the connection, so IsActive is polled 30 times at 100 ms, about 3 s,
// before the program gives up with exit code 1.
for (int i = 0; i < 30 && !spider.IsActive; i++)
    Thread.Sleep(100);
if (!spider.IsActive)
{
    Console.WriteLine("Could not open " + args[0]);
    return 1;
}

// Each setter only posts one command, which the worker sends on its next pass.
Action<Func<bool>> post = setter => { setter(); Thread.Sleep(200); };
// post discards each setter's bool result, so a command that is refused goes by silently.
post(() => spider.SetSamplingRate(10));
post(() => spider.SetGainSi(3));
post(() => spider.SetGainInGaAs(5));
post(() => spider.SetDirectionGPIO(1, 1));
post(() => spider.SetStatusGPIO(1, 1));
// OneShot is passed as a method group, which converts to Func<bool> like the lambdas above.
post(spider.OneShot);
Console.WriteLine("Equivalent noise bandwidth: " + spider.ComputeEqBW(3, 10, 0) + " kHz");

spider.CloseConnection();
// Waiting lets the connection wind down before the process ends.
for (int i = 0; i < 30 && spider.IsActive; i++)
    Thread.Sleep(100);
return 0;

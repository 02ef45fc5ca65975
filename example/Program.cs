// Plays the host application: drives ua767BluetoothServer while the monitor stand-in connects,
// asks for its configuration and sends the reading given on the command line.
using System;
using System.Threading;
using veltaria;
using veltaria.stubs;

/// <summary>
/// Each exchange below pairs with the monitor thread's run, which pairs first, then asks for its
/// configuration, then sends the reading.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        int systolic = 0, diastolic = 0, pulse = 0;
        // Any missing or non-numeric argument ends the run with exit code 1, before any server or
        // monitor starts.
        if (args.Length < 3 || !int.TryParse(args[0], out systolic) || !int.TryParse(args[1], out diastolic) || !int.TryParse(args[2], out pulse))
        {
            Console.WriteLine("usage: dotnet run --project example -- <systolic> <diastolic> <pulse>");
            return 1;
        }

        ua767BluetoothServer server = new ua767BluetoothServer();
        server.initialise();
        // The pairing handler must be in place before the monitor thread starts, since the
        // monitor's first step is a pairing request.
        server.handlePairing();
        server.startServer();

        ua767Monitor monitor = new ua767Monitor(systolic, diastolic, pulse, DateTime.Now);
        Thread device = new Thread(monitor.run);
        device.Start();

        // Each exchange takes a fresh connection, as the monitor connects anew for the
        // configuration and again for the measurement.
        server.listenAndGetStream();
        Console.WriteLine(server.unpackMessage());
        server.sendConfigurationPacket(100);
        Console.WriteLine(server.unpackMessage());
        server.closeStream();

        server.listenAndGetStream();
        Console.WriteLine(server.unpackMessage());
        server.sendMsg("PWA1");
        server.closeStream();

        // Joining before stopServer lets the monitor finish reading the reply that closeStream
        // ends.
        device.Join();
        server.stopServer();
        return 0;
    }
}

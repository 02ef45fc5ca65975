using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using veltaria;
using veltaria.stubs;
using Xunit;

// The tests share the loopback port and the radio setting, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace veltaria.tests
{
    // Drives each of the three classes by name, over a MemoryStream in place of the link.
    static class helpers
    {
        /// <summary>
        /// Any name other than "ua767" or "spp" falls through to the async server in every helper.
        /// </summary>
        public static readonly TheoryData<string> classes = new TheoryData<string> { "ua767", "spp", "async" };

        public static ua767Monitor monitor()
        {
            // Readings of 128/82 give a pulse pressure of 46 and, by measurementPacket's integer
            // formula, a mean of 82 + 46/3 = 97.
            return new ua767Monitor(128, 82, 71, new DateTime(2026, 3, 25, 14, 7, 30));
        }

        public static string unpack(string server, byte[] data)
        {
            MemoryStream stream = new halvingStream(data);
            if (server == "ua767") return new ua767BluetoothServer { btStream = stream }.unpackMessage();
            if (server == "spp") return new bluetoothServerSPP { btStream = stream }.unpackMessage();
            return new asyncBluetoothServer().unpackMessage(stream);
        }

        public static byte[] configure(string server, int memorySize)
        {
            MemoryStream stream = new MemoryStream();
            if (server == "ua767") new ua767BluetoothServer { btStream = stream }.sendConfigurationPacket(memorySize);
            else if (server == "spp") new bluetoothServerSPP { btStream = stream }.sendConfigurationPacket(memorySize);
            else new asyncBluetoothServer().sendConfigurationPacket(memorySize, stream);
            // ToArray returns every byte written, whatever the stream's position.
            return stream.ToArray();
        }

        public static byte[] send(string server, string msg)
        {
            MemoryStream stream = new MemoryStream();
            if (server == "ua767") new ua767BluetoothServer { btStream = stream }.sendMsg(msg);
            else if (server == "spp") new bluetoothServerSPP { btStream = stream }.sendMsg(msg);
            else new asyncBluetoothServer().sendMsg(stream, msg);
            return stream.ToArray();
        }

        public static void waitFor(Func<bool> condition)
        {
            // SpinUntil returns false once 5000 ms pass without the condition holding, and
            // Assert.True turns that into a test failure.
            Assert.True(SpinWait.SpinUntil(condition, 5000), "timed out");
        }

        // Hands over at most half a 70-byte packet a read, as a link that brings it in two pieces.
        class halvingStream : MemoryStream
        {
            public halvingStream(byte[] data) : base(data) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Capping each read at 35 bytes means a 70-byte packet takes two reads, so a
                // reader that reads only once sees half of it.
                return base.Read(buffer, offset, Math.Min(count, 35));
            }
        }

        public static T finish<T>(Task<T> device)
        {
            Assert.True(device.Wait(10000), "the monitor timed out");
            // Result is read only after Wait has succeeded, so it does not block; a faulted task
            // rethrows here inside an AggregateException.
            return device.Result;
        }
    }
}

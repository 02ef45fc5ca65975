// Stand-in for the A&D UA-767 blood-pressure monitor: the device at the other end of the SPP link.
// It pairs through the 32feet stand-in and connects to the listener over the loopback port anew for
// each exchange: it asks for its configuration (PWRQCF) and sends a measurement packet.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace veltaria.stubs
{
    public class ua767Monitor
    {
        public BluetoothAddress address = new BluetoothAddress(0x00095B767001);
        public int deviceType = 767;
        public string userId = "USER01";
        public string deviceName = "UA-767 monitor";
        public string serialNumber = "514076700001";
        public string flags = "80";
        public int systolic, diastolic, pulse;
        public DateTime taken;
        public int timeout = 5000;

        // What the last exchanges brought: the configuration decoded and the text reply.
        public int memorySize;
        public DateTime? clock;
        public string reply;

        public ua767Monitor(int systolic, int diastolic, int pulse, DateTime taken)
        {
            this.systolic = systolic;
            this.diastolic = diastolic;
            this.pulse = pulse;
            this.taken = taken;
        }

        // Pairs, asks for the configuration, then sends the measurement.
        public void run()
        {
            requestPairing(BluetoothAuthenticationMethod.Legacy);
            requestConfiguration();
            sendMeasurement();
        }

        public BluetoothWin32AuthenticationEventArgs requestPairing(BluetoothAuthenticationMethod method)
        {
            BluetoothWin32AuthenticationEventArgs answer = LoopbackStack.RequestPairing(new BluetoothDeviceInfo(address), method);
            Console.WriteLine("Monitor: pairing answered with PIN " + answer.Pin + ", confirm " + answer.Confirm);
            return answer;
        }

        // Sends PWRQCF, decodes the 70-byte configuration reply and answers PWC1 when it can apply it,
        // PWC0 when it can't; returns that answer, or null when no configuration came.
        public string requestConfiguration()
        {
            using (TcpClient link = connect())
            {
                NetworkStream stream = link.GetStream();
                stream.Write(Encoding.ASCII.GetBytes("PWRQCF"));
                byte[] packet = readAll(stream, 70);
                if (packet.Length < 70)
                {
                    Console.WriteLine("Monitor: no configuration received");
                    return null;
                }

                memorySize = packet[19] == 1 ? packet[20] : 0;
                clock = null;
                if (packet[62] == 1)
                {
                    try
                    {
                        clock = new DateTime(packet[63] | packet[64] << 8, packet[65], packet[66], packet[67], packet[68], packet[69]);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Console.WriteLine("Monitor: invalid clock, year " + (packet[63] | packet[64] << 8));
                    }
                }
                Console.WriteLine("Monitor: configuration received: memory size " + memorySize + ", clock " + clock);

                string answer = memorySize >= 1 && memorySize <= 200 && clock != null ? "PWC1" : "PWC0";
                stream.Write(Encoding.ASCII.GetBytes(answer));
                return answer;
            }
        }

        // Sends the measurement packet and returns the text reply, read until the host closes the link.
        public string sendMeasurement()
        {
            using (TcpClient link = connect())
            {
                NetworkStream stream = link.GetStream();
                stream.Write(measurementPacket());
                reply = Encoding.ASCII.GetString(readAll(stream, 70));
                Console.WriteLine("Monitor: reply received: " + reply);
                return reply;
            }
        }

        public byte[] measurementPacket()
        {
            byte[] packet = new byte[70];
            packet[0] = 2;
            packet[6] = (byte)deviceType;
            packet[7] = (byte)(deviceType >> 8);
            packet[9] = (byte)taken.Year;
            packet[10] = (byte)(taken.Year >> 8);
            packet[11] = (byte)taken.Month;
            packet[12] = (byte)taken.Day;
            packet[13] = (byte)taken.Hour;
            packet[14] = (byte)taken.Minute;
            packet[15] = (byte)taken.Second;
            Encoding.ASCII.GetBytes(userId.PadRight(6), 0, 6, packet, 23);
            byte[] name = Encoding.ASCII.GetBytes(deviceName.PadRight(16));
            Array.Copy(name, 0, packet, 29, 6);
            Array.Copy(name, 6, packet, 47, 10);
            Encoding.ASCII.GetBytes(serialNumber.PadRight(12), 0, 12, packet, 35);
            int map = diastolic + (systolic - diastolic) / 3;
            string values = flags + (systolic - diastolic).ToString("X2") + diastolic.ToString("X2") + pulse.ToString("X2") + map.ToString("X2");
            Encoding.ASCII.GetBytes(values, 0, 10, packet, 60);
            return packet;
        }

        TcpClient connect()
        {
            TcpClient link = new TcpClient();
            if (!link.ConnectAsync(IPAddress.Loopback, LoopbackStack.Port).Wait(timeout))
            {
                link.Close();
                throw new TimeoutException("Monitor: no listener answered");
            }
            link.ReceiveTimeout = timeout;
            return link;
        }

        // Reads up to count bytes, stopping early when the host closes the link.
        static byte[] readAll(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int total = 0, read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
            {
                total += read;
            }
            Array.Resize(ref buffer, total);
            return buffer;
        }
    }
}

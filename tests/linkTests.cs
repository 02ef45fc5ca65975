using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using veltaria.stubs;
using Xunit;

namespace veltaria.tests
{
    // The servers over the loopback link, with the monitor stand-in at the other end.
    public class linkTests
    {
        [Fact]
        public void ua767ServerConfiguresAndReceivesFromTheMonitor()
        {
            ua767BluetoothServer server = new ua767BluetoothServer();
            server.initialise();
            server.startServer();
            Assert.Equal(new[] { BluetoothService.SerialPort }, LoopbackStack.AdvertisedServiceClasses());
            // Nothing has connected yet, so no connection is queued.
            Assert.False(server.pending());
            ua767Monitor monitor = helpers.monitor();
            try
            {
                Task<string> device = Task.Run(() => monitor.requestConfiguration());
                // Waiting until the monitor's connection is queued means listenAndGetStream has a
                // client to take.
                helpers.waitFor(server.pending);
                Assert.True(server.listenAndGetStream());
                Assert.Equal("{\"Type\":1,\"Msg\":\"PWRQCF\"}", server.unpackMessage());
                // 150 lies within 1 to 200, so the monitor applies it, answers PWC1 and keeps 150
                // as its memory size.
                server.sendConfigurationPacket(150);
                Assert.Equal("{\"Type\":1,\"Msg\":\"PWC1\"}", server.unpackMessage());
                // The monitor returns once it has written its answer, so closing here only ends
                // the server's side.
                server.closeStream();
                Assert.Equal("PWC1", helpers.finish(device));
                Assert.Equal(150, monitor.memorySize);
                // The monitor reads the year from bytes 63 and 64, low byte first, so it must
                // match the host's current year.
                Assert.Equal(DateTime.Now.Year, monitor.clock.Value.Year);

                // The measurement needs a second connection, because the monitor connects anew for
                // each exchange.
                device = Task.Run(() => monitor.sendMeasurement());
                helpers.waitFor(server.pending);
                server.listenAndGetStream();
                // 128, 82 and 71 are the reading of the monitor used in these tests.
                Assert.Contains("\"Sys\":128,\"Dia\":82,\"Puls\":71", server.unpackMessage());
                server.sendMsg("PWA1");
                // The monitor reads the reply until the link closes, so the 4-byte "PWA1" arrives
                // only after this close.
                server.closeStream();
                Assert.Equal("PWA1", helpers.finish(device));
            }
            finally
            {
                server.stopServer();
            }
            // After stopServer the listener's record is withdrawn, so nothing is advertised any
            // more.
            Assert.Empty(LoopbackStack.AdvertisedServiceClasses());
        }

        [Fact]
        public void sppServerAcceptsTheMonitorsConnection()
        {
            bluetoothServerSPP server = new bluetoothServerSPP();
            server.initialise();
            server.startServer();
            // This server advertises two classes, HealthDeviceSink ahead of SerialPort.
            Assert.Equal(new[] { BluetoothService.HealthDeviceSink, BluetoothService.SerialPort }, LoopbackStack.AdvertisedServiceClasses());
            try
            {
                Task<string> device = Task.Run(() => helpers.monitor().sendMeasurement());
                helpers.waitFor(server.pending);
                // This server accepts the connection and opens the stream in separate steps.
                server.listenAndAcceptConnection();
                Assert.True(server.isConnected());
                // All 70 bytes of the measurement are buffered before getStream, so unpackMessage
                // sees the whole packet.
                helpers.waitFor(() => server.availableData() == 70);
                Assert.True(server.getStream());
                Assert.Contains("\"Sys\":128,\"Dia\":82,\"Puls\":71", server.unpackMessage());
                server.sendMsg("PWA1");
                server.closeStream();
                server.closeConnection();
                Assert.Equal("PWA1", helpers.finish(device));
            }
            finally
            {
                server.stopServer();
            }
        }

        [Fact]
        public void asyncServerAnswersOnlyAMeasurement()
        {
            asyncBluetoothServer server = new asyncBluetoothServer();
            List<string> raised = new List<string>();
            // Each string the server raises is recorded in order, so raised[0] and raised[1] match
            // the two exchanges.
            server.EventReference += raised.Add;
            server.initialise();
            server.startServer();
            Assert.Equal(new[] { BluetoothService.HealthDeviceSink, BluetoothService.SerialPort }, LoopbackStack.AdvertisedServiceClasses());
            try
            {
                ua767Monitor monitor = helpers.monitor();
                // startReceiverThread is called before each exchange, and the server answers the
                // measurement itself with PWA1.
                server.startReceiverThread();
                Assert.Equal("PWA1", helpers.finish(Task.Run(() => monitor.sendMeasurement())));
                Assert.Contains("\"Sys\":128,\"Dia\":82,\"Puls\":71", raised[0]);

                server.startReceiverThread();
                // The server replies to PWRQCF with no configuration, so requestConfiguration
                // returns null, yet the request is still raised.
                Assert.Null(helpers.finish(Task.Run(() => monitor.requestConfiguration())));
                Assert.Equal("{\"Type\":1,\"Msg\":\"PWRQCF\"}", raised[1]);

                // Setting msgValue raises the value itself, and it must be the only event after
                // the two messages.
                server.msgValue = "set";
                Assert.Equal(new[] { "set" }, raised.GetRange(2, raised.Count - 2));
            }
            finally
            {
                server.stopServer();
            }
        }

        // Either fault, thrown on the accept's pool thread, would end the test process.
        [Fact]
        public void asyncServerOutlivesABadPacketAndAStopWhileWaiting()
        {
            asyncBluetoothServer server = new asyncBluetoothServer();
            server.initialise();
            server.startServer();
            try
            {
                server.startReceiverThread();
                byte[] packet = helpers.monitor().measurementPacket();
                // Byte 62 starts the hex text of the values; 'Z' is not a hex digit, so the server
                // cannot parse the reading.
                packet[62] = (byte)'Z';
                using (TcpClient link = new TcpClient())
                {
                    link.Connect(IPAddress.Loopback, LoopbackStack.Port);
                    link.ReceiveTimeout = 5000;
                    link.GetStream().Write(packet);
                    // A read of 0 bytes shows the server closed the link without sending any
                    // reply.
                    Assert.Equal(0, link.GetStream().Read(new byte[4]));
                }
                // A second accept is left waiting so that stopServer ends it while it is still
                // pending.
                server.startReceiverThread();
                Thread.Sleep(200);
            }
            finally
            {
                server.stopServer();
            }
            // The pause gives the accept's pool thread time to run after the stop, so a fault
            // there would surface during this test.
            Thread.Sleep(200);
        }

        [Fact]
        public void pairingGetsThePinOrAConfirmation()
        {
            ua767Monitor monitor = helpers.monitor();
            // Each handlePairing replaces the one handler LoopbackStack keeps, so the request that
            // follows hears only the server set up just before it.
            new ua767BluetoothServer().handlePairing();
            Assert.Equal("PAIRING_PIN", monitor.requestPairing(BluetoothAuthenticationMethod.Legacy).Pin);
            new bluetoothServerSPP().handlePairing();
            Assert.Equal("<PAIRING_PIN>", monitor.requestPairing(BluetoothAuthenticationMethod.Legacy).Pin);
            foreach (Action handlePairing in new Action[] { new ua767BluetoothServer().handlePairing, new bluetoothServerSPP().handlePairing })
            {
                handlePairing();
                // For numeric comparison, both servers confirm and set no PIN.
                BluetoothWin32AuthenticationEventArgs answer = monitor.requestPairing(BluetoothAuthenticationMethod.NumericComparison);
                Assert.True(answer.Confirm);
                Assert.Null(answer.Pin);
            }
        }
    }
}

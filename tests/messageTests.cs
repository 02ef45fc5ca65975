/*
 * Checks the message handling shared by the servers, taking each server class by name from
 * helpers.classes. unpack, configure and send run a server over in-memory bytes. These tests check
 * the JSON that unpackMessage returns for text, measurement and malformed packets, the memory-size
 * clamping in the configuration packet, sendMsg's text, the DataReceived event and hex printing.
 * The pass over several kinds in one test shows that one server instance's decoding does not
 * depend on earlier messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace veltaria.tests
{
    public class messageTests
    {
        [Theory]
        [MemberData(nameof(helpers.classes), MemberType = typeof(helpers))]
        public void unpackMessageDecodesEachKind(string server)
        {
            foreach (string msg in new[] { "PWRQCF", "PWC1", "PWC0" })
            {
                // The three text messages decode as Type 1 with the text under Msg.
                Assert.Equal("{\"Type\":1,\"Msg\":\"" + msg + "\"}", helpers.unpack(server, Encoding.ASCII.GetBytes(msg)));
            }
            byte[] other = helpers.monitor().measurementPacket();
            // A first byte of 3 instead of 2 is not a measurement, so it decodes as Type 0.
            other[0] = 3;
            Assert.Equal("{\"Type\":0}", helpers.unpack(server, other));
            // A measurement cut short by a closed link.
            Assert.Equal("{\"Type\":0}", helpers.unpack(server, helpers.monitor().measurementPacket()[..40]));

            // Taken on 25 March: the day is above 12. It comes in two reads.
            Assert.Equal("{\"Type\":2,\"Device type\":767,\"Date\":\"2026-03-25\",\"Time\":\"14:07\",\"Serial Number\":\"514076700001\",\"Sys\":128,\"Dia\":82,\"Puls\":71,\"MAP\":97,\"Code\":\"80\"}",
                helpers.unpack(server, helpers.monitor().measurementPacket()));
        }

        [Theory]
        [MemberData(nameof(helpers.classes), MemberType = typeof(helpers))]
        public void configurationPacketClampsTheMemorySize(string server)
        {
            // Each pair is the requested size and the size expected in byte 20: 0 becomes 1 and
            // 201 becomes 200, so the size is kept within 1 to 200.
            foreach (int[] sizes in new[] { new[] { 0, 1 }, new[] { 120, 120 }, new[] { 201, 200 } })
            {
                byte[] packet = helpers.configure(server, sizes[0]);
                Assert.Equal(70, packet.Length);
                // Bytes 19 and 62 are set to 1 alongside the memory size and the clock.
                Assert.Equal(1, packet[19]);
                Assert.Equal(sizes[1], packet[20]);
                Assert.Equal(1, packet[62]);
                // The year is written in two bytes, low byte first.
                Assert.Equal(DateTime.Now.Year, packet[63] | packet[64] << 8);
            }
        }

        [Theory]
        [MemberData(nameof(helpers.classes), MemberType = typeof(helpers))]
        public void sendMsgWritesTheText(string server)
        {
            Assert.Equal("PWA1", Encoding.ASCII.GetString(helpers.send(server, "PWA1")));
        }

        [Fact]
        public void dataReceivedIsRaisedForAMeasurementOnly()
        {
            ua767BluetoothServer ua767 = new ua767BluetoothServer();
            bluetoothServerSPP spp = new bluetoothServerSPP();
            List<string> heard = new List<string>();
            // The sender must be the server that decoded the packet.
            ua767.DataReceived += (sender, data) => { Assert.Same(ua767, sender); heard.Add(data); };
            spp.DataReceived += (sender, data) => { Assert.Same(spp, sender); heard.Add(data); };
            ua767.btStream = new MemoryStream(Encoding.ASCII.GetBytes("PWRQCF"));
            spp.btStream = new MemoryStream(Encoding.ASCII.GetBytes("PWRQCF"));
            ua767.unpackMessage();
            spp.unpackMessage();
            // Text messages such as PWRQCF raise no DataReceived.
            Assert.Empty(heard);

            ua767.btStream = new MemoryStream(helpers.monitor().measurementPacket());
            spp.btStream = new MemoryStream(helpers.monitor().measurementPacket());
            // Each measurement raises DataReceived once, with the same string that unpackMessage
            // returns, in call order.
            Assert.Equal(new[] { ua767.unpackMessage(), spp.unpackMessage() }, heard);
        }

        [Fact]
        public void byteArrayToStringPrintsHexInAllThree()
        {
            byte[] bytes = { 0x50, 0x0A, 0xFF };
            // Each byte prints as two uppercase hex digits, separated by single spaces, with
            // nothing after the last byte.
            Assert.Equal("50 0A FF", ua767BluetoothServer.ByteArrayToString(bytes));
            Assert.Equal("50 0A FF", bluetoothServerSPP.ByteArrayToString(bytes));
            Assert.Equal("50 0A FF", asyncBluetoothServer.ByteArrayToString(bytes));
        }
    }
}

/*
 * Runs a Bluetooth serial-port server that accepts a client connection, answers pairing requests,
 * sends text and a 70-byte configuration packet, and turns received 70-byte packets into JSON
 * strings. Call initialise first to choose a radio, optionally handlePairing, then startServer,
 * then pending or listenAndGetStream to accept a client. sendMsg, sendConfigurationPacket and
 * unpackMessage all work on the shared btStream that listenAndGetStream sets. closeStream ends
 * that connection and stopServer ends listening. Fully parsed measurement packets are also raised
 * through the DataReceived event.
 */
using System;
using System.Text;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;

namespace veltaria
{
    public class ua767BluetoothServer
    {
        /// <summary>
        /// Held in a field so the pairing handler registered by handlePairing stays referenced by
        /// this server.
        /// </summary>
        private BluetoothWin32Authentication authenticator;
        private BluetoothListener blueListener = null;
        private BluetoothRadio br = null;
        private BluetoothClient conn;
        /// <summary>
        /// Set by listenAndGetStream; every send and receive method dereferences it, so calling
        /// them before a client is accepted throws.
        /// </summary>
        public Stream btStream = null;
        private BluetoothWin32Events BTEvents;
        private BluetoothDeviceInfo BTDeviceInfo;
        /// <summary>
        /// Service class the listener advertises and accepts connections on.
        /// </summary>
        private Guid uUUID = BluetoothService.SerialPort;
        /// <summary>
        /// PIN handed back by handleRequests for legacy pairing requests.
        /// </summary>
        private string accessCode = "PAIRING_PIN";
        private string radio_name;
        private DataReceivedHandler onDataReceived;

        public delegate void DataReceivedHandler(ua767BluetoothServer sender, string data);
        public event DataReceivedHandler DataReceived;

        public BluetoothRadio initialise()
        {
            br = BluetoothRadio.GetPrimaryRadio();
            BluetoothRadio[] radios = BluetoothRadio.GetAllRadios();

            // The radio chosen here replaces the primary radio from the line above; br then ends
            // as the first radio unless the loop below finds a match.
            br = radios.Length > 0 ? radios[0] : null;

            foreach (BluetoothRadio r in radios)
            {
                Console.WriteLine("BT Radio stack: " + r.SoftwareManufacturer);

                // Each radio whose manufacturer text starts with "Br" overwrites br, so the last
                // such radio wins.
                if (r.SoftwareManufacturer.ToString().StartsWith("Br"))
                {
                    br = r;
                }
            }

            if (br == null)
            {
                Console.WriteLine("BluetoothRadio is null");

            }
            else if (br != null)
            {
                radio_name = br.SoftwareManufacturer.ToString();

                // Only radios whose manufacturer text starts with "M" are switched to discoverable
                // here.
                if (radio_name.StartsWith("M"))
                { // Microsoft radio, must be set to discoverable.
                    this.setDiscoverable();
                }

                return br;
            }

            return null;
        }

        /// <summary>
        /// Returns false without a radio; otherwise writes the mode only when it differs and
        /// reports true.
        /// </summary>
        private bool setDiscoverable()
        {
            if (br == null)
            {
                return false;
            }

            if (br.Mode != RadioMode.Discoverable)
            {
                br.Mode = RadioMode.Discoverable;
            }

            return true;
        }

        public void startServer()
        {
            // Needs br from a successful initialise; if initialise returned null, br is null and
            // this throws.
            blueListener = br.StackFactory.CreateBluetoothListener(uUUID);
            blueListener.Authenticate = false;
            blueListener.Start();
        }

        public bool pending()
        {
            return blueListener.Pending();
        }

        public bool listenAndGetStream()
        {
            // Blocks until a client connects; pending can be polled first to avoid waiting.
            conn = blueListener.AcceptBluetoothClient();
            btStream = conn.GetStream();

            if (btStream.CanRead)
            {
                return true;
            }

            return false;
        }

        public void closeStream()
        {
            // Requires a prior listenAndGetStream, since both btStream and conn must be set.
            btStream.Close();
            conn.Close();
            conn = null;
        }

        public void stopServer()
        {
            blueListener.Stop();
        }

        public void handlePairing()
        {
            authenticator = new BluetoothWin32Authentication(handleRequests);
        }

        private void handleRequests(object sender, BluetoothWin32AuthenticationEventArgs args)
        {
            string _address = args.Device.DeviceAddress.ToString();
            Console.WriteLine("Address: " + _address);

            // Legacy requests get the fixed PIN; every other method is confirmed automatically, so
            // any such request is accepted.
            if (args.AuthenticationMethod == BluetoothAuthenticationMethod.Legacy)
            {
                args.Pin = accessCode;
            }
            else
            {
                // Asume OOB/confirmation
                args.Confirm = true;
            }
        }

        public void sendMsg(string msg)
        {
            // ASCII encoding turns each character outside 0-127 into '?'.
            byte[] _msg = Encoding.ASCII.GetBytes(msg);

            if (btStream.CanWrite)
            {
                btStream.Write(_msg, 0, _msg.Length);
                System.Console.WriteLine("Sending msg: " + msg);
            }
            else
            {
                System.Console.WriteLine("Error: Couldn't write to BT device");
            }
        }

        public void sendConfigurationPacket(int memory_size)
        {
            // Clamps the size to 1..200, for example 250 becomes 200 and 0 becomes 1, so it fits
            // in one byte.
            if (memory_size > 200) memory_size = 200;
            else if (memory_size < 1) memory_size = 1;

            DateTime now = DateTime.Now;
            // Bytes not set below stay zero; the local time goes into bytes 63-69, with the year
            // split low byte first across 63-64.
            Byte[] buffer = new Byte[70];

            buffer[19] = 1;
            buffer[20] = (Byte)memory_size;
            buffer[21] = 0;
            buffer[32] = 0;
            buffer[59] = 0;
            buffer[62] = 1;
            buffer[63] = (Byte)(now.Year);
            buffer[64] = (Byte)(now.Year >> 8);
            buffer[65] = (Byte)(now.Month);
            buffer[66] = (Byte)(now.Day);
            buffer[67] = (Byte)(now.Hour);
            buffer[68] = (Byte)(now.Minute);
            buffer[69] = (Byte)(now.Second);

            if (btStream.CanWrite)
            {
                btStream.Write(buffer, 0, buffer.Length);
                Console.WriteLine("Configuration packet sent");
            }
            else
            {
                System.Console.WriteLine("Error: Couldn't write to BT device");
            }
        }

        public string unpackMessage()
        {
            Byte[] buffer = new Byte[70] ;
            // A single Read may return fewer than 70 bytes; read records how many arrived.
            int read = btStream.Read(buffer, 0, buffer.Length);

            Byte[] command = new Byte[6];

            Array.Copy(buffer, 0, command, 0, 6);
            // The first six bytes are taken as ASCII text and matched against the known command
            // prefixes; each match yields a JSON object with Type 1.
            string commandText = Encoding.ASCII.GetString(command);

            if (commandText.StartsWith("PWRQCF"))
            {
                return String.Format("{{\"Type\":1,\"Msg\":\"{0}\"{1}", "PWRQCF", "}");
            }
            else if (commandText.StartsWith("PWC1"))
            {
                return String.Format("{{\"Type\":1,\"Msg\":\"{0}\"{1}", "PWC1", "}");
            }
            else if (commandText.StartsWith("PWC0"))
            {
                return String.Format("{{\"Type\":1,\"Msg\":\"{0}\"{1}", "PWC0", "}");

            }
            else
            {
                // Total packet size in bytes: 70 (0-69)

                //Identifier and device type  
                int Identifier = buffer[0] | buffer[1] << 8;                                        // Bytes 0-1   = Identifier 
                // With throwOnEndOfStream false, ReadAtLeast returns fewer bytes instead of
                // throwing when the link closes, so read can stay below 70.
                if (Identifier == 2) read += btStream.ReadAtLeast(buffer.AsSpan(read), buffer.Length - read, false); // A data packet may come in several reads

                // Identifier is little-endian, so bytes 0x02,0x00 give 2; any other identifier or
                // a short packet falls through to the Type 0 result.
                if (Identifier == 2 && read == buffer.Length) // Data packet, whole: one cut short by a closed link is no measurement
                {
                    int Device_type = buffer[6] | buffer[7] << 8;                                   // Bytes 6-7   = UA-767BT Device type

                    byte month = buffer[11];                                                        // Byte  11    = The month on which measurement was taken
                    byte day = buffer[12];                                                          // Byte  12    = The day on which measurement was taken
                    int year = buffer[9] | buffer[10] << 8;                                         // Bytes 9-10  = The year on which measurement was taken
                    byte minute = buffer[14];                                                       // Byte  14    = The minute on which measurement was taken (adopted 24-hour time)
                    byte hour = buffer[13];                                                         // Byte  13    = The hour on which measurement was taken (adopted 24-hour time)
                    
                    DateTime date;
                    // The text is laid out day/month/year to match the en-GB culture; if parsing
                    // fails, date keeps DateTime.MinValue and Date becomes "0001-01-01".
                    DateTime.TryParse(String.Format("{0}/{1}/{2} {3}:{4}:00",                       // NB converted to ISO-8601
                                                    day,
                                                    month,
                                                    year,
                                                    hour,
                                                    minute), System.Globalization.CultureInfo.GetCultureInfo("en-GB"), System.Globalization.DateTimeStyles.None, out date);
                    string Date = date.ToString("yyyy-MM-dd");
                    string Time = date.ToString("HH:mm");

                    Byte[] fieldBytes = new Byte[6];                                                // Bytes 23-28  = User ID
                    Array.Copy(buffer, 23, fieldBytes, 0, 6);
                    // Each byte becomes a hex pair and back into a char, so 0x41 gives "41", then
                    // 65, then 'A'; the same mapping is used for the two fields below.
                    string[] parts = BitConverter.ToString(fieldBytes).Split('-');
                    string User_id = "";
                    foreach (string s in parts)
                    {
                        User_id += Convert.ToChar(Convert.ToUInt32(s, 16));
                    }

                    fieldBytes = new Byte[16];                                                      // Bytes 29-34 and 47-56 = Device serial number
                    Array.Copy(buffer, 29, fieldBytes, 0, 6);
                    Array.Copy(buffer, 47, fieldBytes, 6, 10);
                    parts = BitConverter.ToString(fieldBytes).Split('-');
                    string Device_serial_number = "";
                    foreach (string s in parts)
                    {
                        Device_serial_number += Convert.ToChar(Convert.ToUInt32(s, 16));
                    }

                    fieldBytes = new Byte[12];                                                      // Bytes 35-46  = Device ID
                    Array.Copy(buffer, 35, fieldBytes, 0, 12);
                    parts = BitConverter.ToString(fieldBytes).Split('-');
                    string Device_id = "";
                    foreach (string s in parts)
                    {
                        Device_id += Convert.ToChar(Convert.ToUInt32(s, 16));
                    }

                    // Blood pressure measurement data
                    string MeasuredFlags = System.Text.Encoding.ASCII.GetString(buffer, 60, 2);               // Bytes 60-61 = Measured flags(compound value)
                    // Each value is two ASCII hex digits: bytes '5','0' give "50", which is 80; a
                    // non-hex character makes Convert.ToInt32 throw FormatException.
                    int PulsePressure = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(buffer, 62, 2), 16);      // Bytes 62-63 = Pulse pressure (systolic minus diastolic)
                    int Diastolic = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(buffer, 64, 2), 16);    // Bytes 64-65 = Diastolic
                    int PulseRate = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(buffer, 66, 2), 16);    // Bytes 66-67 = Pulse rate

                    int MAP = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(buffer, 68, 2), 16);      // Bytes 68-69 = Mean Arterial Pressure

                    // Systolic is rebuilt from the pulse pressure, for example 40 + 80 = 120.
                    int Systolic = PulsePressure + Diastolic;

                    // The "Serial Number" key carries Device_id; the closing brace is passed as an
                    // argument to stay outside the format braces.
                    String msg = String.Format("{{\"Type\":{0},\"Device type\":{1},\"Date\":\"{2}\",\"Time\":\"{3}\",\"Serial Number\":\"{4}\",\"Sys\":{5},\"Dia\":{6},\"Puls\":{7},\"MAP\":{8},\"Code\":\"{9}\"{10}", Identifier, Device_type, Date, Time, Device_id, Systolic, Diastolic, PulseRate, MAP, MeasuredFlags, "}");
                    // Removes characters outside 0x20-0x7F, such as NUL chars that zero bytes
                    // leave in the ID text.
                    msg = Regex.Replace(msg, @"[^\u0020-\u007F]", string.Empty);
                    OnDataReceived(this, msg);
                    return msg;
                }
            }
            
            // Any packet that is neither a command nor a complete data packet yields a JSON object
            // with Type 0.
            return String.Format("{{\"Type\":0{0}", "}");
        }

        public static string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            // Hex pairs separated by spaces, for example {0x0A, 0xFF} gives "0A FF".
            return hex.Replace("-", " ");
        }

        protected virtual void OnDataReceived(ua767BluetoothServer sender, string data)
        {
            if (onDataReceived == null)
                onDataReceived = new DataReceivedHandler(OnDataReceived);

            // Raises DataReceived only when at least one handler is subscribed; unpackMessage
            // calls this for every fully parsed measurement.
            if (DataReceived != null)
                DataReceived(sender, data);
        }
    }

    public delegate void ChangedEventMethodHandler(string _msg);
}

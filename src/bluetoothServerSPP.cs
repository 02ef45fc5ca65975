using System;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using System.IO;
using System.Text.RegularExpressions;

namespace veltaria
{
	/// <summary>
	/// Synchronous variant. The caller accepts, gets the stream, unpacks, closes the stream and
	/// then the connection, all on its own thread.
	/// </summary>
	public class bluetoothServerSPP
	{
		//Changed event handler declaration
		public delegate void DataReceivedHandler(bluetoothServerSPP sender, string data);
		public event DataReceivedHandler DataReceived;
		DataReceivedHandler onDataReceived;

		Guid uUUID = BluetoothService.SerialPort;
		string accessCode = "<PAIRING_PIN>";
		BluetoothWin32Authentication authenticator;
		BluetoothListener blueListener;
		BluetoothRadio br;
		BluetoothClient conn;
		public Stream btStream;
		BluetoothWin32Events BTEvents;
		BluetoothDeviceInfo BTDeviceInfo;


		public BluetoothRadio initialise()
		{
			br = BluetoothRadio.GetPrimaryRadio();
			var brs = BluetoothRadio.GetAllRadios();
			br = brs.Length > 0 ? brs[0] : null; // default, none when the machine has no radio

			foreach(BluetoothRadio _br in brs)
			{
				Console.WriteLine("BT Radio stack: " + _br.SoftwareManufacturer.ToString());
				// Pick the first BTstack with Br
				if(_br.SoftwareManufacturer.ToString().StartsWith("Br"))
				{
					br = _br;
				}
			}

			if(br == null){
				Console.WriteLine("BluetoothRadio is null");
			}
			else if(br != null)
			{
				if(br.SoftwareManufacturer.ToString().StartsWith("M"))
				{
					setDiscoverable();
				}

				return br;
			}
			return null;
		}

		private bool setDiscoverable()
		{
			if(br == null) { return false;}

			if(br.Mode != RadioMode.Discoverable)
				br.Mode = RadioMode.Discoverable;

			return true;
		}

		private ServiceRecord buildNewService()
		{
			ServiceRecordBuilder builder = new ServiceRecordBuilder();

			builder.AddServiceClass(BluetoothService.HealthDeviceSink);
			builder.AddServiceClass(BluetoothService.SerialPort);
			return builder.ServiceRecord;
		}
		public void startServer()
		{
			blueListener = new BluetoothListener(BluetoothService.SerialPort, buildNewService());
			blueListener.Authenticate = false;
			blueListener.Start();
		}
		public bool pending()
		{
			return blueListener.Pending();
		}

		public void listenAndAcceptConnection()
		{

			// This blocks until a client connects. A previous conn is replaced without being
			// closed.
			conn = blueListener.AcceptBluetoothClient();
		}

		/// <summary>
		/// Valid only between listenAndAcceptConnection and closeConnection, since conn is null
		/// outside that span.
		/// </summary>
		public bool isConnected() {
			return conn.Connected;
		}
		public int availableData() {
			return conn.Available;
		}
		public bool getStream()
		{
			// This must run before sendMsg, sendConfigurationPacket or unpackMessage, which all
			// use btStream.
			btStream = conn.GetStream();
			return btStream.CanRead;
		}
		public void closeStream() {
			btStream.Close();
		}
		public void closeConnection()
		{
			conn.Close();
			// After this, isConnected, availableData and getStream throw until a new client is
			// accepted.
			conn = null;
		}
		public void stopServer()
		{
			blueListener.Stop();
		}

		public void handlePairing()
		{
			// From here on, pairing requests reach handleRequests. The instance is kept in the
			// field.
			authenticator = new BluetoothWin32Authentication(handleRequests);

		}

		private void handleRequests(object sender, BluetoothWin32AuthenticationEventArgs args)
		{

			string addr = args.Device.DeviceAddress.ToString();
			Console.WriteLine("Address: " + addr);

			// Legacy pairing is answered with accessCode. Every other method is confirmed for any
			// device.
			if(args.AuthenticationMethod == BluetoothAuthenticationMethod.Legacy){
				args.Pin = accessCode;
			}
			else
			{
				args.Confirm = true; // Allways for now
			}

		}

		public void sendMsg(string msg)
		{
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(msg);

			if (btStream.CanWrite)
			{
				btStream.Write(bytes, 0, bytes.Length);
				// Give some feedback
				Console.WriteLine("Sending msg: " + (msg));

			} else {
				Console.WriteLine ("Error: Couldn't write to BT device");
			}
		}

		/// <summary>
		/// The layout is the same as the async server's. The value is clamped to 1..200, field n
		/// sits at index 18+n, and local time goes little-endian at indexes 63..69.
		/// </summary>
		public void sendConfigurationPacket(int memory_size)
		{

			if(memory_size > 200){
				memory_size = 200;
			}
			else if(memory_size < 1) {
				memory_size = 1;
			}

			var time = DateTime.Now;

			byte[] bytes = new byte[70];


			// Header is first 6 Bytes
			// Memory size at byte nr 20 (first byte!)

			bytes[19+1-1] = 0x01;
			bytes[19+2-1] = (byte) memory_size;
			bytes[19+3-1] = 0x00;
			bytes[19+14-1] = 0x00;
			// Kontekst, default 0
			bytes[19+41-1] = 0x00;

			//Net Cmd - Config device
			bytes[19+44-1] = 0x01;
			//Time in Little Endian order
			bytes[19+45-1] = (byte)(time.Year);
			bytes[19+46-1] = (byte)(time.Year >> 8);
			bytes[19+47-1] = (byte)(time.Month);
			bytes[19+48-1] = (byte)(time.Day);
			bytes[19+49-1] = (byte)(time.Hour);
			bytes[19+50-1] = (byte)(time.Minute);
			bytes[19+51-1] = (byte)(time.Second);

			if (btStream.CanWrite)
			{
				btStream.Write(bytes, 0, bytes.Length);
				// Give some feedback
				Console.WriteLine("Configuration packet sent");
			} else {
				Console.WriteLine ("Error: Couldn't write to BT device");
			}
		}

		private static bool headerStartsWith(byte[] header, string text)
		{
			byte[] expected = System.Text.Encoding.ASCII.GetBytes(text);
			if(expected.Length > header.Length) return false;
			for(int k = 0; k < expected.Length; k++)
			{
				if(header[k] != expected[k]) return false;
			}
			return true;
		}

		public string unpackMessage()
		{
			byte[] Message = new byte[70]; // The most basic packet for the UA-767 is the 70 bytes However the most complex one is 87 bytes
			// A short read leaves zero bytes behind. Only type 2 tops up to 70 bytes, and a packet
			// still short gets the Type 0 reply.
			int read = btStream.Read(Message, 0, Message.Length);

			// Header and Byte Length is the first 6 Bytes of the packet and let us see what kind of message it is
			byte[] headerbyte = new byte[6];
			Array.Copy(Message, 0, headerbyte, 0, 6);

			// Check for which message type was received : PWR?, PWC1 or CF 
			if(headerStartsWith(headerbyte, "PWRQCF"))
			{
				// Asking if it is fine to transfer
				return String.Format ("{{\"Type\":1,\"Msg\":\"{0}\"{1}", "PWRQCF", "}");
			}
			else if(headerStartsWith(headerbyte, "PWC1"))
			{
				// Start Command 
				return String.Format ("{{\"Type\":1,\"Msg\":\"{0}\"{1}", "PWC1", "}");
			}
			else if(headerStartsWith(headerbyte, "PWC0"))
			{
				// End Command
				return String.Format ("{{\"Type\":1,\"Msg\":\"{0}\"{1}", "PWC0", "}");
			}
			else {
				// The byte length is determined by byte 1 and 2
				int type = Message [0] | Message [1] << 8;
				// A data packet may come in several reads
				if(type == 2) read += btStream.ReadAtLeast(Message.AsSpan(read), Message.Length - read, false);

				// Only if Message is a Data Transmitance ... since other message types have no valid bytes in the rest of the pkt structure   
				if(type == 2 && read == Message.Length) // one cut short by a closed link is no measurement
				{
					byte[] byte_length = new byte[2];
					Array.Copy(Message, 0, byte_length, 0, 2);

					byte Nof_pkts = Message [2];
					byte Rem_mem = Message [3];
					byte Transfer_mode = Message [4];
					byte Extention = Message [5];

					int deviceType = Message [6] | Message [7] << 8;

					byte D_reserved = Message [8];
					int Year = Message[9] |Message[10]<<8;
					byte Month = Message [11];
					byte Day = Message [12];
					byte Hours = Message[13];
					byte Mins = Message[14];
					byte Sec = Message[15];

					// en-GB parsing reads the day first. An invalid date leaves DateTime.MinValue,
					// and seconds are always 00.
					string date = String.Format("{0}/{1}/{2} {3}:{4}:00", Day, Month, Year, Hours, Mins);
					DateTime timestamp;
					DateTime.TryParse(date, System.Globalization.CultureInfo.GetCultureInfo("en-GB"), System.Globalization.DateTimeStyles.None, out timestamp);
					string ISOdate = timestamp.ToString("yyyy-MM-dd");
					string ISOtime = timestamp.ToString("HH:mm");

					// Is the current device time setting
					byte Style = Message [16];
					byte TimeZone1 = Message [17];
					byte TimeZone2 = Message[18];
					byte PT_INDEX1 = Message[19];
					byte PT_INDEX2 = Message[20];
					byte VAL_INDEX1 = Message[21];
					byte VAL_INDEX2 = Message[22];

					// Need to get the device serial number
					byte[] devSerialNr = new byte[6];
					Array.Copy(Message, 23, devSerialNr, 0, 6);
					string[] devSerialNrParts = BitConverter.ToString(devSerialNr).Split('-');
					string devSerialNrChar = "";
					foreach(string s in devSerialNrParts) {
						devSerialNrChar += Convert.ToChar(Convert.ToUInt32(s, 16));
					}

					// Check sum for this message is the 56th and 57th byte

					byte[] deviceSerialNumber = new byte[16];
					Array.Copy(Message, 29, deviceSerialNumber, 0, 6);
					// The serial joins bytes 29..34 and 47..56. The 12 bytes between them become
					// the reported "Serial Number".
					Array.Copy(Message, 47, deviceSerialNumber, 6, 10);

					string[] deviceSerialNumberParts = BitConverter.ToString(deviceSerialNumber).Split ('-');
					string devSerialNrStr = "";
					foreach(string s in deviceSerialNumberParts) {
						devSerialNrStr += Convert.ToChar(Convert.ToUInt32(s, 16));
					}

					byte[] deviceId = new byte[12];

					Array.Copy(Message, 35, deviceId, 0, 12);
					string[] deviceIdParts = BitConverter.ToString(deviceId).Split('-');
					string deviceIdStr = "";
					foreach(string s in deviceIdParts) {
						deviceIdStr += Convert.ToChar(Convert.ToUInt32(s, 16));
					}

					// Bytes 62..69 are two-digit ASCII hex values. A non-hex pair throws
					// FormatException out of this method to the caller.
					byte ERR_CODE1 = Message[57];

					// From Byte 60
					string ERR_CODE = System.Text.Encoding.ASCII.GetString (Message, 60, 2);

					// From Byte 62
					int  PULSE_PRESSURE = Convert.ToInt32(System.Text.Encoding.ASCII.GetString (Message, 62, 2), 16);

					// From Byte 64
					int DIAST = Convert.ToInt32(System.Text.Encoding.ASCII.GetString (Message, 64, 2),16);

					// From Byte 66
					int PULSE_RATE = Convert.ToInt32(System.Text.Encoding.ASCII.GetString (Message, 66, 2),16);

					// From Byte 68
					int MAP = Convert.ToInt32(System.Text.Encoding.ASCII.GetString (Message, 68, 2),16);
					// Calculate Sys 
					int SYST = PULSE_PRESSURE + DIAST;

					// Other messages are not checked yet
					// Package into a JSON format
					string VitalsObj = string.Format("{{\"Type\":{0},\"Device type\":{1},\"Date\":\"{2}\",\"Time\":\"{3}\",\"Serial Number\":\"{4}\",\"Sys\":{5},\"Dia\":{6},\"Puls\":{7},\"MAP\":{8},\"Code\":\"{9}\"{10}", type, deviceType, ISOdate, ISOtime, deviceIdStr, SYST,DIAST,PULSE_RATE,MAP,ERR_CODE, "}");
					// Chars outside 0x20..0x7F are dropped, including zero padding in the id.
					VitalsObj = Regex.Replace (VitalsObj, @"[^\u0020-\u007F]", string.Empty);
					// Raised only for complete measurement packets, synchronously on the caller's
					// thread and before the JSON is returned.
					OnDataReceived(this, VitalsObj);
					return VitalsObj;
				}
				else{
					return String.Format ("{{\"Type\":{0}{1}", "0","}");
				}
			}
		}
		// Converts a Byte array to a string
		// The method returns string which consist of the bytes separated by space
		public static string ByteArrayToString(byte[] ba)
		{
			string hex = BitConverter.ToString(ba);
			return hex.Replace("-", " ");
		}

		/// <summary>
		/// DataReceived handlers finish before this returns. onDataReceived is only assigned here,
		/// never invoked.
		/// </summary>
		protected virtual void OnDataReceived(bluetoothServerSPP sender, string data) {
			if (onDataReceived == null)
				onDataReceived = new DataReceivedHandler(OnDataReceived);
			if (DataReceived != null)
				DataReceived(sender, data);
		} // OnDataReceived
	}
}

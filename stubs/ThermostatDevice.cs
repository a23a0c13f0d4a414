/*
 * STAND-IN for the thermostat device; it is not the real hardware or its firmware. socat joins
 * this program's standard input and output to a pseudo-terminal linked as /dev/ttyUSBn, so the
 * library finds it through SerialPort.GetPortNames() and talks to it unchanged. It answers each
 * request packet (0x02, payload, 0x03, XOR checksum) in the form the library's readers parse,
 * keeps every value written in memory for the matching read, and runs a plain thermal model:
 * both sensors rise while the heater relay is on (after a dead time of 10 s) and fall back toward
 * the ambient temperature while it is off.
 * Options: --name NAME, --ext-err FILE (the external sensor answers "Err" while FILE exists),
 * --no-datalogger (a device without a datalogger answers "Err" to its length codes).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Thermostates.Stubs
{
    class ThermostatDevice
    {
        string Name = "Thermostat";
        string Ext_Err_File = null;
        bool Datalogger = true;
        string Work_Mode = "Automatic";
        string PID_Mode = "SetPoint";
        string Active_Sensor = "Internal";
        static readonly string[] Work_Mode_Names = { "", "Automatic", "PCControl", "PCManual", "PIDHeater", "PIDCooler" };
        static readonly string[] PID_Mode_Names = { "", "SetPoint", "InternalSensor", "ExternalSensor", "DewPoint" };
        static readonly string[] Sensor_Names = { "", "Internal", "External" };

        /// <summary>
        /// Values written under one code and read under another, keyed by the read code.
        /// The pot knobs sit at fixed positions between their min and max limits.
        /// </summary>
        Dictionary<int, string> Values = new Dictionary<int, string>
        {
            { 79, "20.000" }, { 80, "22.000" },                                       // PC on / off
            { 70, "5.000" }, { 71, "35.000" }, { 72, "5.000" }, { 73, "35.000" },     // pot limits
            { 81, "10000" },                                                          // datalogger
            { 82, "0.000" }, { 84, "0.000" },                                         // sensor offsets
            { 85, "2.000" }, { 88, "0.100" }, { 89, "0.100" }, { 90, "5.000" },       // PID
            { 97, "20.000" }, { 98, "25.000" }, { 99, "0.000" }, { 100, "0.000" },
            { 101, "0.700" }, { 102, "0" }, { 103, "180.000" }
        };
        /// <summary>
        /// Write code to read code.
        /// </summary>
        static readonly Dictionary<int, int> Write_To_Read = new Dictionary<int, int>
        {
            { 56, 79 }, { 57, 80 }, { 66, 70 }, { 67, 71 }, { 68, 72 }, { 69, 73 },
            { 105, 81 }, { 106, 82 }, { 107, 84 }, { 108, 85 }, { 109, 88 }, { 110, 89 },
            { 111, 90 }, { 112, 97 }, { 113, 98 }, { 114, 99 }, { 115, 100 }, { 116, 101 },
            { 104, 102 }, { 117, 103 }
        };

        // Thermal model: °C per second of heating, return rate toward ambient per second, dead time.
        const double Ambient_Int = 21.0, Ambient_Ext = 20.0;
        const double Heat_Rate_Int = 0.25, Heat_Rate_Ext = 0.2, Cooling = 0.03, Dead_Time = 10.0;
        const double Step = 0.1;
        double Temp_Int = Ambient_Int, Temp_Ext = Ambient_Ext;
        bool Relay = false;
        DateTime Relay_Off_At = DateTime.MaxValue;
        DateTime Model_Time = DateTime.Now;
        Queue<bool> Heater_Delay = new Queue<bool>();

        static void Main(string[] args)
        {
            ThermostatDevice device = new ThermostatDevice();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--name") device.Name = args[i + 1];
                if (args[i] == "--ext-err") device.Ext_Err_File = args[i + 1];
            }
            if (Array.IndexOf(args, "--no-datalogger") >= 0) device.Datalogger = false;
            for (int i = 0; i < Dead_Time / Step; i++) device.Heater_Delay.Enqueue(false);
            device.Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
        }

        /// <summary>
        /// Reads packets byte by byte and answers those whose checksum is right.
        /// </summary>
        void Run(Stream input, Stream output)
        {
            List<byte> packet = new List<byte>();
            bool atEnd = false;
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (packet.Count == 0 && b != 0x02) continue;
                packet.Add((byte)b);
                if (atEnd)
                {
                    byte crc = 0;
                    for (int i = 0; i < packet.Count - 1; i++) crc ^= packet[i];
                    if (crc == packet[packet.Count - 1])
                    {
                        byte[] reply = Answer(packet.GetRange(1, packet.Count - 3).ToArray());
                        byte[] frame = new byte[reply.Length + 3];
                        frame[0] = 0x02;
                        reply.CopyTo(frame, 1);
                        frame[reply.Length + 1] = 0x03;
                        for (int i = 0; i < frame.Length - 1; i++) frame[frame.Length - 1] ^= frame[i];
                        output.Write(frame, 0, frame.Length);
                        output.Flush();
                    }
                    packet.Clear();
                    atEnd = false;
                }
                else if (b == 0x03) atEnd = true;
            }
        }

        /// <summary>
        /// Moves the thermal model on to the present in steps of 0.1 s.
        /// </summary>
        void Advance()
        {
            DateTime now = DateTime.Now;
            while ((now - Model_Time).TotalSeconds >= Step)
            {
                Model_Time = Model_Time.AddSeconds(Step);
                if (Relay && Model_Time >= Relay_Off_At)
                {
                    Relay = false;
                    Relay_Off_At = DateTime.MaxValue;
                }
                Heater_Delay.Enqueue(Relay);
                double heat = Heater_Delay.Dequeue() ? 1 : 0;
                Temp_Int += Step * (heat * Heat_Rate_Int - Cooling * (Temp_Int - Ambient_Int));
                Temp_Ext += Step * (heat * Heat_Rate_Ext - Cooling * (Temp_Ext - Ambient_Ext));
            }
        }

        byte[] Text(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        string Relay_Text()
        {
            return Relay ? "Relay ON" : "Relay OFF";
        }

        double Value(int readCode)
        {
            return double.Parse(Values[readCode], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A pot knob at a fixed position between the limits written under its min and max codes.
        /// </summary>
        string Pot(int minCode, int maxCode, double position)
        {
            double value = Value(minCode) + position * (Value(maxCode) - Value(minCode));
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }

        byte[] Answer(byte[] payload)
        {
            Advance();
            int code = payload[0];
            string data = Encoding.UTF8.GetString(payload, 1, payload.Length - 1);
            if (!Datalogger && (code == 81 || code == 105)) return Text("Err");
            switch (code)
            {
                case 49: return Text(Temp_Int.ToString("F1", CultureInfo.InvariantCulture));
                case 50:
                    if (Ext_Err_File != null && File.Exists(Ext_Err_File)) return Text("Err");
                    return Text(Temp_Ext.ToString("F1", CultureInfo.InvariantCulture));
                case 51: return Text(Pot(70, 71, 0.5));
                case 52: return Text(Pot(72, 73, 0.55));
                case 53: return Text(Relay_Text());
                case 54: return Select(data, Work_Mode_Names, ref Work_Mode);
                case 55: return Select(data, Sensor_Names, ref Active_Sensor);
                case 65:
                    Relay = data == "1";
                    Relay_Off_At = DateTime.MaxValue;
                    return Text(Relay_Text());
                case 74: return Text(PID_Mode);
                case 75: return Select(data, PID_Mode_Names, ref PID_Mode);
                case 77:
                    // Two ASCII digits give the byte count of the name that follows.
                    byte[] id = new byte[payload.Length - 3];
                    Array.Copy(payload, 3, id, 0, id.Length);
                    if (int.Parse(data.Substring(0, 2)) != id.Length || id.Length == 0) return Text("Err");
                    Name = Encoding.UTF8.GetString(id);
                    return new byte[] { 0x4D };
                case 78: return Text(Name);
                case 83: return Text(Active_Sensor);
                case 86: return Text("Stand-in 1.0");
                case 87: return Text(Work_Mode);
                case 118:
                    // A timed pulse: the relay switches on and off again when the time has passed.
                    double ms;
                    if (!Number(payload, data, out ms)) return Text("Err");
                    Relay = true;
                    Relay_Off_At = Model_Time.AddMilliseconds(ms);
                    return Text(data.Substring(1));
            }
            if (Values.ContainsKey(code)) return Text(Values[code]);
            if (Write_To_Read.ContainsKey(code))
            {
                double value;
                if (!Number(payload, data, out value)) return Text("Err");
                // Set points and pot limits outside the sensor's range of -55 to 125 °C are refused.
                if (code <= 69 && (value < -55 || value > 125)) return Text("Err");
                Values[Write_To_Read[code]] = data.Substring(1);
                return Text(data.Substring(1));
            }
            return Text("Err");
        }

        /// <summary>
        /// Parses a written number: a length byte ('0' plus the count) and that many characters.
        /// </summary>
        bool Number(byte[] payload, string data, out double value)
        {
            value = 0;
            return payload.Length > 2 && payload[1] - 0x30 == payload.Length - 2 &&
                double.TryParse(data.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Takes a mode sent as an ASCII digit and answers with its raw value.
        /// </summary>
        byte[] Select(string data, string[] names, ref string current)
        {
            int index = data.Length == 1 ? data[0] - '0' : 0;
            if (index < 1 || index >= names.Length) return Text("Err");
            current = names[index];
            return new byte[] { (byte)index };
        }
    }
}

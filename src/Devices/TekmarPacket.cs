/*
 * Builds and parses the framed byte packets exchanged with tekmar devices. It also converts
 * temperatures between the device's raw units and Fahrenheit or Celsius. Build lays out a length
 * byte, the tRPC type byte, a service byte, a four-byte method and the arguments, then appends an
 * 8-bit sum and escapes the result between SOF and EOF. Parse takes the unescaped bytes between
 * the frame markers, checks the type, length and sum, and keeps the argument bytes as Data. U8,
 * U16 and U32 read Data and return NA8, NA16 or NA32 when the read runs past its end. Models maps
 * numeric model codes to a device kind and a display name.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public class TekmarPacket
    {
        /// <summary>
        /// SOF opens a packet and EOF closes it. Inside the body, ESC is placed before any byte
        /// equal to one of these three values.
        /// </summary>
        public const byte SOF = 0xca;
        public const byte EOF = 0x35;
        public const byte ESC = 0x2f;
        public const byte tRPC = 0x06;

        /// <summary>
        /// These are returned by U8, U16 and U32 when a read runs past Data, and callers compare
        /// against them to detect absent readings. A field whose real value is all ones reads the
        /// same as an absent one.
        /// </summary>
        public const byte NA8 = 0xff;
        public const ushort NA16 = 0xffff;
        public const uint NA32 = 0xffffffff;

        public const byte SetbackNow = 0x07;

        public TekmarService Service { get; private set; }
        public TekmarMethod Method { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>
        /// Keyed by model code. Each entry pairs the device kind with a display name and is built
        /// through kvp.
        /// </summary>
        public static readonly Dictionary<uint, KeyValuePair<TekmarKind, string>> Models = new Dictionary<uint, KeyValuePair<TekmarKind, string>>
        {
            { 101101, kvp(TekmarKind.setpoint, "271 Snow Melt Setpoint Control") },
            { 101102, kvp(TekmarKind.setpoint, "274/277 Snow Melt Setpoint Control") },
            { 102301, kvp(TekmarKind.thermostat, "526 Staged Thermostat/Floor Sensor") },
            { 102302, kvp(TekmarKind.thermostat, "527 Thermostat/Floor Sensor") },
            { 102303, kvp(TekmarKind.thermostat, "526-N Staged Thermostat/Floor Sensor") },
            { 102304, kvp(TekmarKind.thermostat, "527-N Thermostat/Floor Sensor") },
            { 100102, kvp(TekmarKind.thermostat, "526-05/-28 Staged Thermostat/Floor Sensor") },
            { 100103, kvp(TekmarKind.thermostat, "527-05/-28 Thermostat/Floor Sensor") },
            { 100101, kvp(TekmarKind.thermostat, "538 Thermostat") },
            { 99301, kvp(TekmarKind.thermostat, "539 Thermostat") },
            { 99302, kvp(TekmarKind.thermostat, "538-N Thermostat") },
            { 99401, kvp(TekmarKind.thermostat, "539-N Thermostat") },
            { 99203, kvp(TekmarKind.thermostat, "533 Floor Control Thermostat") },
            { 99202, kvp(TekmarKind.thermostat, "533 Basic Thermostat") },
            { 99201, kvp(TekmarKind.thermostat, "533 Floor Control Thermostat") },
            { 107201, kvp(TekmarKind.thermostat, "537 Floor Control Thermostat") },
            { 105103, kvp(TekmarKind.thermostat, "537-15 Floor/Ambient Control Thermostat") },
            { 105102, kvp(TekmarKind.thermostat, "537-15 Floor Control Thermostat") },
            { 105101, kvp(TekmarKind.thermostat, "537-15 Ambient Control Thermostat") },
            { 104401, kvp(TekmarKind.thermostat, "557 Control/Humidistat") },
            { 105801, kvp(TekmarKind.snowMelt, "576 Snow Melt Control") },
            { 108401, kvp(TekmarKind.snowMelt, "574 Snow Melt") },
            { 108402, kvp(TekmarKind.snowMelt, "573 Snow Melt") },
        };

        public static byte[] Build(TekmarService service, TekmarMethod method, params object[] data)
        {
            // Byte 0 holds the length and is filled in after the arguments are appended.
            // BitConverter writes the method in host byte order, which is least significant byte
            // first on little-endian platforms.
            var result = new List<byte> { 0x00, tRPC, (byte)service };
            result.AddRange(BitConverter.GetBytes((uint)method));

            foreach (var item in data)
            {
                // Only byte, bool, ushort, short and uint are accepted, so an int literal must be
                // cast, as callers do with (byte)0x01. Anything else, including null, throws
                // ArgumentException.
                switch (item)
                {
                    case byte b: result.Add(b); break;
                    case bool b: result.Add((byte)(b ? 1 : 0)); break;
                    case ushort s: result.AddRange(BitConverter.GetBytes(s)); break;
                    case short s: result.AddRange(BitConverter.GetBytes(s)); break;
                    case uint i: result.AddRange(BitConverter.GetBytes(i)); break;
                    default: throw new ArgumentException("unknown data type: " + item?.GetType().Name);

                }
            }

            // LEN counts the service, method and argument bytes. With one ushort argument the list
            // holds 9 bytes and LEN is 7. Once the checksum is added, the 10-byte body meets
            // Parse's check LEN == length - 3.
            result[0] = (byte)(result.Count - 2);

            // The checksum is the sum of every byte so far, LEN included, cut to its low 8 bits by
            // the cast. Parse repeats the same sum.
            var check = 0;
            foreach (var b in result)
            {
                check += b;
            }
            result.Add((byte)check);

            // Escaping happens after the checksum, so the sum covers the unescaped bytes. A LEN or
            // checksum byte equal to a marker is escaped as well.
            var packet = new List<byte> { SOF };
            foreach (var b in result)
            {
                if (b == SOF || b == EOF || b == ESC)
                {
                    packet.Add(ESC);
                }
                packet.Add(b);
            }
            packet.Add(EOF);

            return packet.ToArray();
        }

        public override string ToString()
        {
            return $"{Service} {Method} {BitConverter.ToString(Data)}";
        }


        /// <summary>
        /// Reports failure as null with a reason in error instead of throwing. The minimum of 8
        /// bytes is LEN, type, service, four method bytes and the checksum, which leaves Data
        /// empty.
        /// </summary>
        public static TekmarPacket Parse(byte[] body, out string error)
        {
            error = null;
            if (body.Length < 8)
            {
                error = $"packet too short: {body.Length}";
                return null;
            }

            if (body[1] != tRPC)
            {
                error = $"not a tRPC: 0x{body[1]:X}";
                return null;
            }

            if (body[0] != body.Length - 3)
            {
                error = $"LEN={body[0]} != length-3 {body.Length - 3}";
                return null;
            }

            var check = 0;
            for (var i = 0; i < body.Length - 1; i++)
            {
                check += body[i];
            }
            if ((byte)check != body[body.Length - 1])
            {
                error = $"corrupted packet: 0x{(byte)check:X} != 0x{body[body.Length - 1]:X}";
                return null;
            }

            // Data is everything between the method bytes and the checksum, starting at index 7.
            var data = new byte[body.Length - 8];
            Array.Copy(body, 7, data, 0, data.Length);

            var packet = new TekmarPacket();
            packet.Service = (TekmarService)body[2];
            // Reads the method in host byte order, the same way Build writes it.
            packet.Method = (TekmarMethod)BitConverter.ToUInt32(body, 3);
            packet.Data = data;

            return packet;
        }

        public byte U8(int offset)
        {
            if (offset >= Data.Length) { return NA8; }
            return Data[offset];
        }

        public UInt16 U16(int offset)
        {
            // Both bytes must lie inside Data. With 3 bytes of Data, U16(2) returns NA16 because
            // index 3 is out of range.
            if (offset + 1 >= Data.Length) { return NA16; }
            return BitConverter.ToUInt16(Data, offset);
        }

        public UInt32 U32(int offset)
        {
            if (offset + 3 >= Data.Length) { return NA32; }
            return BitConverter.ToUInt32(Data, offset);
        }

        /// <summary>
        /// The first two Data bytes hold the device address, which is why the device handlers read
        /// their values from offset 2 or later.
        /// </summary>
        public UInt16 Address => U16(0);


        #region Unit, Convert

        /// <summary>
        /// Raw 16-bit temperatures are tenths of a degree Fahrenheit offset by 850. For example,
        /// 1550 gives 70.0 °F, and FtoDegH(70) gives 1550 back.
        /// </summary>
        public static double degHtoF(UInt16 degH)
        {
            return (degH - 850) / 10.0;
        }
        public static UInt16 FtoDegH(double f)
        {
            return (UInt16)Math.Round(f * 10 + 850);
        }
        /// <summary>
        /// Raw one-byte temperatures are half degrees Celsius, so 42 gives 21.0 °C.
        /// </summary>
        public static double degEtoC(byte degE)
        {
            return degE / 2.0;
        }
        public static byte CtoDegE(double c)
        {
            return (byte)Math.Round(c * 2);
        }
        public static double FtoC(double f)
        {
            return (f - 32) * 5.0 / 9.0;
        }
        public static double CtoF(double c)
        {
            return c * 9.0 / 5.0 + 32.0;
        }


        /// <summary>
        /// Fahrenheit is rounded to whole degrees and Celsius to the nearest half degree. For
        /// example, 1550 gives 70 °F, or 21.11 °C which rounds to 21.0. Math.Round rounds exact
        /// halves to even.
        /// </summary>
        public static double fromDegH(UInt16 degH, bool celsius) // TI / slab temperature
        {
            var f = degHtoF(degH);
            if (!celsius) { return Math.Round(f); }
            return Math.Round(FtoC(f) * 2) / 2;
        }

        /// <summary>
        /// Celsius is exact in half degrees, while Fahrenheit is rounded. For example, 42 gives 21
        /// °C, or 69.8 °F shown as 70.
        /// </summary>
        public static double fromDegE(byte degE, bool celsius) // Setpoints
        {
            var c = degEtoC(degE);
            if (!celsius) { return Math.Round(CtoF(c)); }
            return c;
        }

        /// <summary>
        /// Converts a display value to half-degree Celsius. 70 °F is 21.11 °C and rounds to 42, the
        /// same result as 21 °C.
        /// </summary>
        public static byte toDegE(double value, bool celsius)
        {
            return CtoDegE(celsius ? value : FtoC(value));
        }

        /// <summary>
        /// For example, 21 °C becomes 69.8 °F, and then round(698 + 850) gives 1548.
        /// </summary>
        public static UInt16 toDegH(double value, bool celsius)
        {
            return FtoDegH(celsius ? CtoF(value) : value);
        }

        #endregion


        #region Internal

        /// <summary>
        /// Shortens the entries of the Models initializer.
        /// </summary>
        static KeyValuePair<TekmarKind, string> kvp(TekmarKind kind, string name)
        {
            return new KeyValuePair<TekmarKind, string>(kind, name);
        }

        #endregion

    }
}

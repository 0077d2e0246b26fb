/*
 * A command-line tool that opens a serial port, identifies the attached node and then runs one
 * configuration command on it: blocked channels, output power or flex mode. Main parses exactly
 * two "name=value" arguments into a port name, a Mode and a prepared command frame in toSend. It
 * then wakes the node with '-' and expects '+'. It queries node type, firmware and serial number,
 * and only then sends toSend. Every device reply is read through SerialPortReadWrapper, and most
 * replies are single status bytes where 0x31 means success.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace SolveMex
{
    /// <summary>
    /// Holds the program entry point and the blocking serial read helper it depends on.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Reads exactly bytesToRead bytes, or fewer if the port stops delivering. Each call reads
        /// what is available, then recurses for the remainder and concatenates the results. On a
        /// read timeout or other exception, only the failing call returns empty. The bytes already
        /// gathered by outer calls are kept, so callers must check the returned length.
        /// </summary>
        static byte[] SerialPortReadWrapper(ref SerialPort portToReadFrom, ushort bytesToRead)
        {

            // Ends the recursion once the remaining count reaches zero.
            if (bytesToRead < 1)
            {

                return new byte[0];

            }

            try {

                byte[] dataBuffer = new byte[bytesToRead];

                // Read may return fewer bytes than requested; it blocks until at least one byte
                // arrives or ReadTimeout elapses.
                int bytesRead = portToReadFrom.Read(dataBuffer, 0, bytesToRead);

                // Trims the buffer to the bytes actually received so unfilled zero slots are not
                // passed on as data.
                dataBuffer = Utilities.SubArray(dataBuffer, 0, bytesRead);

                int len = 0;

                // Example: asking for 4 with 3 arriving first recurses with 1, and the final
                // result is 3 + 1 bytes merged in arrival order.
                return Utilities.MergeArrays(dataBuffer, SerialPortReadWrapper(ref portToReadFrom, (ushort) (bytesToRead - bytesRead)), ref len);

            } catch (Exception) {

                // A timeout lands here, so a silent device yields a short or empty array instead
                // of an exception.
                return new byte[0];

            }

        }

        /// <summary>
        /// Parses the arguments into com, currentMode and toSend, then performs the device
        /// handshake and runs the selected command. Every error path prints a message and exits
        /// with code 1.
        /// </summary>
        static void Main(string[] args)
        {

            // Maps the 32-bit node type reported after '?' to a display name; any type not listed
            // here stops the program.
            Dictionary<uint, string> commonNodes = new Dictionary<uint, string>();
            commonNodes.Add(268436234u, "CRMX Nova OEM FX DMX");
            commonNodes.Add(268435713u, "CRMX Nova/Slim TX");
            commonNodes.Add(268435729u, "CRMX Nova OEM TX");

            // Command frame built during parsing; its length later tells the Frequency branch
            // whether to view (1 byte) or set (85 bytes).
            byte[] toSend = new byte[0];
            string flexMode = "";
            string outputPower = "";
            string com = "";

            // Stays None unless a recognised mode option is parsed, and in that case no port is
            // opened.
            Mode currentMode = Mode.None;

            // Channel numbers kept only for the "Blocking channels:" message; empty for "none".
            List<int> decodedBlockedChannels = new List<int>();

            // Exactly two arguments are expected, normally one --com and one mode option. If both
            // are mode options, com stays empty and the usage message is shown.
            if (args.Length == 2)
            {

                string parameter;
                string data;

                foreach (string argument in args)
                {

                    // Arguments without '=' are skipped silently.
                    if (argument.Contains("="))
                    {

                        // Splits at the first '=', so the value itself may contain further '='
                        // characters.
                        parameter = argument.Substring(0, argument.IndexOf("="));
                        data = argument.Substring(argument.IndexOf("=") + 1);

                        // Unrecognised parameter names match no case and are ignored. Each
                        // continue below moves on to the next argument.
                        switch (parameter)
                        {

                            case "--blocked-channels":

                                currentMode = Mode.Frequency;

                                // "view" sends the single-byte 'C' request, and the reply is
                                // decoded into per-channel states after the handshake.
                                if (data == "view")
                                {

                                    toSend = new byte[] { (byte) 'C' };

                                    continue;

                                }
                                else if (data == "none")
                                {

                                    // An 85-byte frame of 'c' followed by 84 zero bytes sets a
                                    // mask with nothing blocked.
                                    toSend = new byte[85];
                                    toSend[0] = (byte) 'c';

                                    continue;

                                }

                                try
                                {

                                    string[] channelArguments;
                                    // One byte per mask slot, indices 0 to 83, matching the 84
                                    // bytes the device returns for 'C'.
                                    byte[] channelMask = new byte[84];

                                    // Accepts a single channel or a comma-separated list such as
                                    // "1,6,11"; whitespace around each entry is trimmed.
                                    if (data.Contains(","))
                                    {

                                        channelArguments = data.Split(new char[] { ',' });

                                    }
                                    else
                                    {

                                        channelArguments = new string[] { data };

                                    }

                                    foreach (string channelArgument in channelArguments)
                                    {

                                        // ushort.Parse throws on empty, negative or non-numeric
                                        // entries, and the catch below reports them as invalid.
                                        int channel = ushort.Parse(channelArgument.Trim());

                                        // Only channels 1 to 13 are accepted. Because indices are
                                        // derived from the channel, this range keeps the window
                                        // inside channelMask.
                                        if (channel < 1 || channel > 13)
                                        {

                                            Console.WriteLine("Invalid argument " + data + ".");
                                            Environment.Exit(1);

                                        }

                                        decodedBlockedChannels.Add(channel);

                                        int start = 12; // from chan 1
                                        start += 5 * (channel - 1);
                                        // Worked window: channel 1 gives start 12, so the range is
                                        // 1..23, widened below to 0..23. Channel 13 gives start
                                        // 72, so the range is 61..83, the last slot of the mask.
                                        // Neighbouring windows overlap, because each is 23 slots
                                        // wide but only 5 apart.
                                        int from = start - 11;
                                        int to = start + 11;

                                        // Only channel 1 produces from == 1, so only its window is
                                        // extended down to index 0.
                                        if (from == 1)
                                        {

                                            from = 0;

                                        }

                                        // Overlapping windows just set the same slot to 1 again,
                                        // so duplicate or adjacent channels are harmless.
                                        for (int j = from; j <= to; j++)
                                        {

                                            channelMask[j] = 1;

                                        }

                                    }

                                    // The frame is 'c' followed by the 84 mask bytes, so mask
                                    // index k-1 goes to frame position k.
                                    toSend = new byte[85];
                                    toSend[0] = (byte) 'c';

                                    for (int k = 1; k < toSend.Length; k++)
                                    {

                                        toSend[k] = channelMask[k - 1];

                                    }

                                }
                                catch
                                {

                                    Console.WriteLine("Invalid argument " + data + ".");
                                    Environment.Exit(1);

                                }

                                continue;

                            case "--p-out":

                                currentMode = Mode.OutputPower;

                                // The power levels map to the byte values 0 (min) through 3 (high)
                                // sent after the 'o' command. outputPower keeps the word for the
                                // status message.
                                switch (data)
                                {

                                    case "high":

                                        toSend = new byte[] { (byte)'o', 0x03 };
                                        outputPower = data;

                                        continue;

                                    case "normal":

                                        toSend = new byte[] { (byte)'o', 0x02 };
                                        outputPower = data;

                                        continue;

                                    case "low":

                                        toSend = new byte[] { (byte)'o', 0x01 };
                                        outputPower = data;

                                        continue;

                                    case "min":

                                        toSend = new byte[] { (byte)'o', 0x00 };
                                        outputPower = data;

                                        continue;

                                    default:

                                        Console.WriteLine("Invalid argument " + data + ".");
                                        Environment.Exit(1);

                                        continue;

                                }

                            // Selects flex mode; the chosen word is kept in flexMode for the
                            // status message.
                            case "--flex-mode":

                                currentMode = Mode.FlexMode;

                                if (data == "pin")
                                {

                                    flexMode = data;

                                    // The pin frame is two bytes, and the button frame below adds
                                    // a third byte of 0x01. Both pass the later length check of at
                                    // least 2.
                                    toSend = new byte[] { (byte) 'm', (byte) 'p' };

                                    continue;

                                }
                                else if (data == "button")
                                {

                                    flexMode = data;

                                    toSend = new byte[] { (byte)'m', (byte)'b', 0x01 };

                                    continue;

                                }
                                else
                                {

                                    Console.WriteLine("Invalid argument " + data + ".");
                                    Environment.Exit(1);

                                    continue;

                                }

                            // Only the number is taken, so "--com=3" opens the port named "COM3".
                            case "--com":

                                com = "COM" + data;

                                continue;
                        }

                    }


                }

                // A port is opened only when both a port and a mode were given.
                if (com != "" && currentMode != Mode.None)
                {

                    SerialPort port = new SerialPort(com);
                    port.BaudRate = 115200;
                    port.Parity = Parity.None;
                    // The line settings are 115200 baud, 8 data bits, no parity and two stop bits.
                    port.StopBits = StopBits.Two;
                    port.DataBits = 8;
                    port.ReadTimeout = 1000; // one second, safety margin

                    try
                    {

                        byte[] readBuffer = new byte[0];

                        port.Open();

                        // ReadChar waits up to the one-second ReadTimeout. If nothing arrives, the
                        // TimeoutException reaches the outer catch and reports a read error.
                        port.Write(new byte[] { (byte) '-' }, 0, 1); // Wake it up in case it is sleeping
                        char answer = (char) port.ReadChar();

                        if (answer == '+')
                        {

                            port.Write(new byte[] { (byte) '?' }, 0, 1);

                            // If fewer than 4 bytes arrive, BitConverter.ToUInt32 throws and the
                            // outer catch reports a read error.
                            readBuffer = SerialPortReadWrapper(ref port, sizeof(uint)); // Since we are here, we expect a response quite soon, read it off first.

                            // Decoded in the machine's byte order, which on common little-endian
                            // hosts means the first byte received is the lowest byte.
                            uint nodeType = BitConverter.ToUInt32(readBuffer, 0);

                            if (commonNodes.ContainsKey(nodeType))
                            {

                                port.Write(new byte[] { (byte) 'v' }, 0, 1);

                                readBuffer = SerialPortReadWrapper(ref port, sizeof(uint));

                                // Uses reply bytes 1 to 3 in reverse order and drops byte 0.
                                // Example: a reply of {x, 5, 2, 1} becomes {1, 2, 5}, which prints
                                // as "1.2.5".
                                readBuffer = Utilities.ReverseArray(Utilities.SubArray(readBuffer, 1, 3));

                                string firmwareVersion = Utilities.ArrayToSeparatedString(readBuffer, '.');

                                // All three version bytes equal to 255 is treated as the device
                                // having no firmware, and the program stops.
                                if (firmwareVersion == "255.255.255")
                                {

                                    Console.WriteLine("No firmware found on device on port " + com + ".");
                                    Environment.Exit(1);

                                }

                                port.Write(new byte[] { (byte) 'n' }, 0, 1);

                                // The serial number is read as a 14-byte field.
                                readBuffer = SerialPortReadWrapper(ref port, 14);

                                // Stops at the first zero byte, so a shorter serial padded with
                                // zeros prints without padding.
                                string serialNo = Utilities.ArrayToString(readBuffer);

                                Console.WriteLine("Device found on port " + com + ": " + commonNodes[nodeType]);

                                Console.WriteLine("Firmware version: " + firmwareVersion);
                                Console.WriteLine("Serial number: " + serialNo);
                                Console.WriteLine("");

                                if (currentMode == Mode.Frequency)
                                {

                                    // A length of 1 means "view" was requested, and 85 means a
                                    // mask is being set.
                                    if (toSend.Length == 1)
                                    {

                                        Console.Write("Getting blocked channels... ");

                                        port.Write(toSend, 0, toSend.Length);

                                        // A short reply fails the length check below and prints
                                        // "Failed!" instead of indexing past the data.
                                        readBuffer = SerialPortReadWrapper(ref port, 84);

                                        if (readBuffer.Length == 84)
                                        {

                                            Console.WriteLine("Ok!");

                                            // Uses the same per-channel window as the encoder
                                            // above.
                                            for (int i = 1; i <= 13; i++)
                                            {

                                                Console.Write("Channel " + i + ": ");

                                                // Same window as the encoder, so a channel reads
                                                // back as blocked exactly when it was set by this
                                                // tool.
                                                int start = 12; // from chan 1
                                                start += 5 * (i - 1);
                                                int from = start - 11;
                                                int to = start + 11;

                                                if (from == 1) {

                                                    from = 0;

                                                }

                                                // allBlocked becomes false on any zero byte in the
                                                // window, and someBlocked becomes true on any
                                                // non-zero byte.
                                                bool allBlocked = true;

                                                bool someBlocked = false;

                                                for (int j = from; j <= to; j++)
                                                {

                                                    if (readBuffer[j] == 0)
                                                    {

                                                        allBlocked = false;

                                                    }
                                                    else if (readBuffer[j] != 0)
                                                    {

                                                        someBlocked = true;

                                                    }

                                                }

                                                // Example: a window with every byte at 1 gives
                                                // "Blocked", a mix of zeros and ones gives
                                                // "Partially blocked", and all zeros gives
                                                // "Unblocked".
                                                if (allBlocked)
                                                {

                                                    Console.WriteLine("Blocked");

                                                }
                                                else if (!allBlocked && someBlocked == true)
                                                {

                                                    Console.WriteLine("Partially blocked");

                                                }
                                                else if (someBlocked == false)
                                                {

                                                    Console.WriteLine("Unblocked");

                                                }

                                            }

                                        }
                                        else
                                        {

                                            Console.WriteLine("Failed!");

                                        }

                                    } else if (toSend.Length == 85)
                                    {

                                        Console.Write("Blocking channels: ");

                                        // Joins channels with ", " and puts " & " before the last
                                        // one. Example: {1, 3, 5} prints "1, 3 & 5", and an empty
                                        // list prints nothing.
                                        for (int i = 0; i < decodedBlockedChannels.Count; i++)
                                        {

                                            Console.Write(decodedBlockedChannels[i]);

                                            // i + 2 equals Count only at the second-to-last entry,
                                            // and that is where " & " is written.
                                            if (i + 2 == decodedBlockedChannels.Count)
                                            {

                                                Console.Write(" & ");

                                            }
                                            else if (i + 1 < decodedBlockedChannels.Count)
                                            {

                                                Console.Write(", ");

                                            }

                                        }

                                        port.Write(toSend, 0, toSend.Length);

                                        // An empty reply makes readBuffer[0] throw, and the outer
                                        // catch turns that into a read error message.
                                        readBuffer = SerialPortReadWrapper(ref port, 1);

                                        // 0x31 is the ASCII character '1', which the device
                                        // returns as its success status for each write command
                                        // here.
                                        if (readBuffer[0] == 0x31)
                                        {

                                            Console.WriteLine("Ok!");

                                        }
                                        else
                                        {

                                            Console.WriteLine("Failed!");

                                        }

                                    }

                                }

                                // The flex-mode and output-power commands share the pattern of
                                // writing the frame, reading one status byte and checking for
                                // 0x31.
                                if (currentMode == Mode.FlexMode && toSend.Length >= 2)
                                {

                                    Console.Write("Setting flex configuration mode to '" + flexMode + "'... ");

                                    port.Write(toSend, 0, toSend.Length);

                                    readBuffer = SerialPortReadWrapper(ref port, 1);

                                    if (readBuffer[0] == 0x31)
                                    {

                                        Console.WriteLine("Ok!");

                                    }
                                    else
                                    {

                                        Console.WriteLine("Failed!");

                                    }

                                }
                                else if (currentMode == Mode.OutputPower && toSend.Length == 2)
                                {

                                    Console.Write("Setting output power to '" + outputPower + "'... ");

                                    port.Write(toSend, 0, toSend.Length);

                                    readBuffer = SerialPortReadWrapper(ref port, 1);

                                    if (readBuffer[0] == 0x31)
                                    {

                                        Console.WriteLine("Ok!");

                                    }
                                    else
                                    {

                                        Console.WriteLine("Failed!");

                                    }

                                }

                            }
                            else
                            {

                                // An unlisted node type prints its numeric value so the type can
                                // be identified.
                                Console.WriteLine("Unknown device (" + nodeType + ") connected on port " + com + ".");
                                Environment.Exit(1);

                            }

                        }
                        else
                        {

                            Console.WriteLine("Unable to communicate with device on port " + com + ".");
                            Environment.Exit(1);

                        }

                    }
                    catch (Exception)
                    {

                        // Catches port open failures, read timeouts and reply-too-short index
                        // errors alike, so the message does not tell them apart.
                        Console.WriteLine("Error when reading from port " + com + ".");
                        Environment.Exit(1);

                    }

                }
                else
                {

                    Console.WriteLine("Invalid parameters.");

                    Console.WriteLine("Usage: Configurator.exe --com=[n] --p-out=[min, low, normal, high] --flex-mode[button, pin]");

                    Environment.Exit(1);

                    return;

                }


            }
            else
            {

                Console.WriteLine("Wrong number of parameters.");

                Console.WriteLine("Usage: Configurator.exe --com=[n] --p-out=[min, low, normal, high] --flex-mode[button, pin]");

                Environment.Exit(1);

            }

        }


    }

    /// <summary>
    /// Records which command the arguments selected; Main checks it to decide which frame to send
    /// and how to read the reply.
    /// </summary>
    enum Mode
    {

        /// <summary>
        /// None means no mode option was parsed, and in that case Main prints usage instead of
        /// opening the port.
        /// </summary>
        None,
        OutputPower,
        FlexMode,
        Frequency,

    }
}

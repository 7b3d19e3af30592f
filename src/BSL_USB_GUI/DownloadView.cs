/*
 * Programs a firmware image into a USB2ANY device through the native BSL_USB library and reports
 * back through a BackgroundWorker. The image text comes from the DEFAULT_FW resource or from a
 * chosen file. It is parsed as TI-TXT into address segments, and the word at RESET_VECTOR is read
 * from those segments. Then the device is opened from the myVID, myPID and myDeviceIndex fields,
 * and every block is written and CRC-checked. Last, the program counter is loaded with that word.
 * Progress and log text go through ReportProgress, success or failure goes into e.Result, and the
 * timing fields are set along the way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace BSL_USB_GUI {

    public partial class DownloadView {

        //Largest block written to the device at once
        const int BLOCK_SIZE = 256;
        //Address of the firmware's reset vector
        const uint RESET_VECTOR = 0xFFFE;

        #region BSL_USB

        [DllImport("BSL_USB")]
        private static extern unsafe byte BSL_RegisterUSBDeviceNotification(void* hWnd);

        [DllImport("BSL_USB")]
        private static extern byte BSL_UnRegisterUSBDeviceNotification();

        [DllImport("BSL_USB")]
        private static extern uint BSL_NumOfUSBDevices(ushort VID, ushort PID);

        [DllImport("BSL_USB")]
        private static extern unsafe byte BSL_OpenUSBDevice(ushort VID, ushort PID, byte* deviceIndex);

        [DllImport("BSL_USB")]
        private static extern unsafe byte BSL_RX_DataBlock(uint address, byte* data, ushort length);

        [DllImport("BSL_USB")]
        private static extern unsafe byte BSL_CRC_Check(uint address, ushort length, ushort* crc);

        [DllImport("BSL_USB")]
        private static extern byte BSL_LoadPC(uint address);

        #endregion

        #region Download

        /// <summary>
        /// The default image is the DEFAULT_FW string resource stored with the Firmware type, so it
        /// takes the same parse-and-write path as a chosen file.
        /// </summary>
        private void DownloadUSB2ANY(BackgroundWorker worker, DoWorkEventArgs e) {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Firmware));
            DownloadFirmware(resources.GetString("DEFAULT_FW"), worker, e);
        }

        /// <summary>
        /// Only read failures are turned into a status line and a false result; any other exception
        /// from ReadAllText passes up to the caller.
        /// </summary>
        private void CustomSelectedFirmware(string filename, BackgroundWorker worker, DoWorkEventArgs e) {
            string firmware;
            try {
                firmware = File.ReadAllText(filename);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                worker.ReportProgress(0, "Unable to read " + filename + "\r\n");
                e.Result = false;
                return;
            }
            DownloadFirmware(firmware, worker, e);
        }

        /// <summary>
        /// Write a TI-TXT firmware image to the device, verify each block and start the firmware
        /// </summary>
        private unsafe void DownloadFirmware(string firmware, BackgroundWorker worker, DoWorkEventArgs e) {
            List<KeyValuePair<uint, List<byte>>> segments = ParseTiTxt(firmware);
            // A null parse and an image without both bytes at 0xFFFE and 0xFFFF both give -1, so
            // one check rejects them before the device is opened. For "@FFFE / 00 44 / q" the word
            // is 0x4400.
            int resetVector = segments == null ? -1 : ReadImageWord(segments, RESET_VECTOR);
            if (resetVector < 0) {
                worker.ReportProgress(0, "Invalid firmware file\r\n");
                e.Result = false;
                return;
            }
            // The elapsed time is later taken as a uint difference, which wraps modulo 2^32, so it
            // stays correct even if TickCount wraps between start and stop.
            startProgramTime = (uint)Environment.TickCount;
            byte result;
            // The buffer has one byte more than myDeviceIndex has characters and is pinned only
            // for the open call.
            byte[] deviceIndex = new byte[myDeviceIndex.Length + 1];
            fixed (byte* index = deviceIndex) {
                StringToChar(myDeviceIndex, index);
                // VID and PID strings may carry a "0x" prefix and are read as hex, so "0x2047"
                // gives 0x2047. Text that is not hex makes Convert throw.
                result = BSL_OpenUSBDevice(Convert.ToUInt16(myVID.Replace("0x", ""), 16), Convert.ToUInt16(myPID.Replace("0x", ""), 16), index);
            }
            if (result != 0) {
                worker.ReportProgress(0, "Unable to open the USB2ANY device\r\n");
                e.Result = false;
                return;
            }
            // The total cannot be zero here, because a reset vector was found and that needs at
            // least two bytes, so the percentage divisions below cannot divide by zero.
            int total = 0;
            foreach (KeyValuePair<uint, List<byte>> segment in segments) {
                total += segment.Value.Count;
            }
            int written = 0;
            // One CRC object serves every block; CrcInit before each block makes each checksum
            // cover that block alone, as the device computes it.
            using (CRC crc = new CRC(0xFFFF)) {
                foreach (KeyValuePair<uint, List<byte>> segment in segments) {
                    worker.ReportProgress(written * 100 / total, "Writing " + segment.Value.Count + " bytes at 0x" + segment.Key.ToString("X4") + "\r\n");
                    // Segments are cut into blocks of at most BLOCK_SIZE bytes. A 300-byte segment
                    // at 0x4400 goes out as 256 bytes at 0x4400, then 44 bytes at 0x4500.
                    for (int offset = 0; offset < segment.Value.Count; offset += BLOCK_SIZE) {
                        uint address = segment.Key + (uint)offset;
                        byte[] block = segment.Value.GetRange(offset, Math.Min(BLOCK_SIZE, segment.Value.Count - offset)).ToArray();
                        ushort deviceCrc = 0;
                        fixed (byte* data = block) {
                            result = BSL_RX_DataBlock(address, data, (ushort)block.Length);
                        }
                        // The device CRC is read only when the write succeeded. Otherwise result
                        // stays nonzero and the check below fails.
                        if (result == 0) {
                            result = BSL_CRC_Check(address, (ushort)block.Length, &deviceCrc);
                        }
                        crc.CrcInit(0xFFFF);
                        foreach (byte value in block) {
                            crc.CrcInput(value);
                        }
                        // Any nonzero library result or CRC mismatch stops the upload at once, and
                        // the reset vector is not loaded.
                        if (result != 0 || deviceCrc != crc.GetCrcValue()) {
                            worker.ReportProgress(written * 100 / total, "Programming failed at address 0x" + address.ToString("X4") + "\r\n");
                            e.Result = false;
                            return;
                        }
                        // Progress counts verified bytes: after the first 256 of 302 bytes it
                        // reports 256 * 100 / 302 = 84.
                        written += block.Length;
                        worker.ReportProgress(written * 100 / total, "");
                    }
                }
            }
            // The reset vector is loaded only after every block has been verified.
            if (BSL_LoadPC((uint)resetVector) != 0) {
                worker.ReportProgress(100, "Unable to start the firmware\r\n");
                e.Result = false;
                return;
            }
            stopProgramTime = (uint)Environment.TickCount;
            totalProgramTime = stopProgramTime - startProgramTime;
            worker.ReportProgress(100, "Firmware upload done in " + totalProgramTime + " ms\r\n");
            e.Result = true;
        }

        /// <summary>
        /// Read TI-TXT text: "@ADDR" starts a segment, hex bytes follow, "q" ends the file.
        /// Returns null for text that is not TI-TXT.
        /// </summary>
        private static List<KeyValuePair<uint, List<byte>>> ParseTiTxt(string firmware) {
            List<KeyValuePair<uint, List<byte>>> segments = new List<KeyValuePair<uint, List<byte>>>();
            // Lines split on '\n' keep a trailing '\r', and Trim removes it along with other
            // whitespace.
            foreach (string line in firmware.Split('\n')) {
                string text = line.Trim();
                // A "q" line ends parsing; segments come back in file order, and anything after
                // "q" is ignored.
                if (text.Equals("q")) {
                    return segments;
                }
                if (text.StartsWith("@")) {
                    uint address;
                    // The address after "@" must be hex that fits in a uint. A new segment starts
                    // for each "@" line, even when an address repeats.
                    if (!uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address)) {
                        return null;
                    }
                    segments.Add(new KeyValuePair<uint, List<byte>>(address, new List<byte>()));
                }
                else if (text.Length > 0) {
                    // Data bytes before any "@" line have no address, so the text is refused.
                    if (segments.Count == 0) {
                        return null;
                    }
                    foreach (string hex in text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
                        byte value;
                        // Each whitespace-separated token must be a hex byte; "4G" or a
                        // three-digit value like "100" fails and refuses the whole text.
                        if (!byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) {
                            return null;
                        }
                        segments[segments.Count - 1].Value.Add(value);
                    }
                }
            }
            // Text that ends without a "q" line is refused.
            return null;
        }

        /// <summary>
        /// The little-endian word at address in the image, or -1 where the image has none
        /// </summary>
        private static int ReadImageWord(List<KeyValuePair<uint, List<byte>>> segments, uint address) {
            foreach (KeyValuePair<uint, List<byte>> segment in segments) {
                // The subtraction is done in long so an address below the segment start gives a
                // negative offset instead of wrapping as a uint.
                long offset = (long)address - segment.Key;
                // Both bytes must lie in the same segment. A word split across two segments counts
                // as absent, and the first segment that holds it wins.
                if (offset >= 0 && offset + 1 < segment.Value.Count) {
                    // Shift binds tighter than |, so this is low byte | high byte << 8. Bytes 00
                    // 44 give 0x4400.
                    return segment.Value[(int)offset] | segment.Value[(int)offset + 1] << 8;
                }
            }
            return -1;
        }

        #endregion

    }

}

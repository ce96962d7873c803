/*
 * Updates the firmware or loader of the board behind EFIService on a background worker and reports
 * each step as a text notification through EFIServiceIPC. The caller sets bUpdateLoader and
 * bForceUpdate, then calls ProcessUpdate. The worker reads the package file and compares its
 * computed CRC with the checksum register on the device. If they differ or the update is forced,
 * it runs a fixed register sequence: switch mode, verify mode, erase, verify erase, check the
 * flash pointer, stream the data as 16-bit words, verify the pointer, end the update and confirm
 * status. FinalizeUpdate clears UpdateInProgress and sends FW_DONE on every return path after the
 * flag is raised.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Pipes;

namespace EFIService
{
    class EFIUpdater : IDisposable
    {
        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes only the worker. A second call does nothing because disposedValue is set on the
        /// first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // kill the worker interface
                    _efiUpdateWorker.Dispose();
                    _efiUpdateWorker = null;
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        #region class fields
        /// <summary>
        /// fwData holds the package read by the latest run and is replaced on each run.
        /// </summary>
        byte[] fwData;
        string firmwarePackage;
        string loaderPackage;
        EFIService _efiInterface;
        /// <summary>
        /// _notifier may be null; progress messages are then dropped.
        /// </summary>
        EFIServiceIPC _notifier;
        BackgroundWorker _efiUpdateWorker;
        #endregion

        public EFIUpdater(EFIService efiInterface, EFIServiceIPC notifier = null)
        {
            _efiInterface = efiInterface;
            _notifier = notifier;

            _efiUpdateWorker = new BackgroundWorker();
            // Cancellation is not supported, so a run always continues to its end or to its first
            // failed check.
            _efiUpdateWorker.WorkerSupportsCancellation = false;
            _efiUpdateWorker.DoWork += new DoWorkEventHandler(PerformFirmwareUpdate);

            // initialization of member fields
            firmwarePackage = @"C:\alrinorBatches\EFIService\KA-EFI-Runware.raw";
            loaderPackage = @"C:\alrinorBatches\EFIService\KA-EFI-Loader.raw";
            bUpdateLoader = false;
            bForceUpdate = false;
        }

        /// <summary>
        /// Starts a run only when none is active; a call during a run has no effect. It returns at
        /// once, long before the update work finishes.
        /// </summary>
        public void ProcessUpdate()
        {
            if (!_efiUpdateWorker.IsBusy)
            {
                _efiUpdateWorker.RunWorkerAsync();
            }
        }

        private void PerformFirmwareUpdate(object sender, DoWorkEventArgs e) 
        {
            bool wasOK;

            // Without an interface nothing happens: the flag is not touched, FinalizeUpdate is not
            // called and no FW_DONE is sent.
            if (_efiInterface == null)
            {
                return;
            }

            // Raised before any step so that the command pipe refuses another update. Every later
            // return path clears it through FinalizeUpdate.
            _efiInterface.UpdateInProgress = true;

            FileStream fs = null;

            // here choose what to load and how
            try
            {
                // bUpdateLoader chooses the package path here, and the same flag chooses registers
                // and masks for the rest of the run.
                if (bUpdateLoader) // update loader
                {
                    fs = new FileStream(loaderPackage, FileMode.Open, FileAccess.Read);
                }
                else // update firmware
                {
                    fs = new FileStream(firmwarePackage, FileMode.Open, FileAccess.Read);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // IO and access failures leave fs null, and the check below reports that as
                // UPDATE_ERROR_PACKAGE_PATH_NOK.
                fs = null;
            }

            if (fs == null)
            {
                NotifyClientOnUpdateProgress($@"[ERROR]: Could not open firmware package: {(bUpdateLoader ? loaderPackage : firmwarePackage)}");
                updateState = UpdateStates.UPDATE_ERROR_PACKAGE_PATH_NOK;
                FinalizeUpdate();
                return;
            }

            int fileLength = 0;
            int pkgCHecksum = 0;
            int calcCrc = 0;

            // The device's stored checksum for the chosen target is read before the file. If that
            // register read fails, the stream is closed and the run ends.
            if (bUpdateLoader)
            {
                pkgCHecksum = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetLoaderChkSum, out wasOK); // loader checksum register

                if (!wasOK)
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read loader checksum register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    fs.Close();
                    FinalizeUpdate();
                    return;
                }

                NotifyClientOnUpdateProgress($"Loader delivered hashCode: 0x{pkgCHecksum:X}");
            }
            else
            {
                pkgCHecksum = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetRunwareChkSum, out wasOK); // runware checksum register

                if (!wasOK)
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read Runware checksum register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    fs.Close();
                    FinalizeUpdate();
                    return;
                }

                NotifyClientOnUpdateProgress($"Firmware delivered hashCode: 0x{pkgCHecksum:X}");
            }

            // The whole package is held in memory, and fileLength is its byte count; the stream is
            // closed once it has been read.
            fwData = ReadFully(fs);
            fileLength = fwData.Length;
            fs.Close();

            calcCrc = calcCRC_CCITT(fwData);

            // An empty package makes calcCRC_CCITT return 0, so an empty file ends the run here
            // with UPDATE_ERROR_PACKAGE_ERROR.
            if (calcCrc == 0) // error code
            {
                NotifyClientOnUpdateProgress(@"[ERROR]: FW file CRC invalid (calculated 0)!");
                updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                FinalizeUpdate();
                return;
            }

            if (bUpdateLoader)
            {
                NotifyClientOnUpdateProgress($"Loader calculated hashCode: 0x{calcCrc:X}");
            }
            else
            {
                NotifyClientOnUpdateProgress($"Firmware calculated hashCode: 0x{calcCrc:X}");
            }

            // Flashing happens when the device checksum differs from the computed CRC or the
            // update is forced. Otherwise the run goes straight to UPDATE_OK without writing to
            // the device. For example, a device value of 0x1A2B and a file CRC of 0x1A2B, not
            // forced, skip flashing.
            if ((pkgCHecksum != calcCrc)||bForceUpdate)
            {
                if (bForceUpdate)
                {
                    NotifyClientOnUpdateProgress("Update forced -> upgrade");
                }
                else
                {
                    NotifyClientOnUpdateProgress("CRC16 is different -> upgrade");
                }

                int tempmem;
                // read command register to change mode
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetModuleTypeIdent, out wasOK);
                // The mode-switch write happens only when bit 0 of the identification value is
                // clear. If bit 0 is already set, nothing is written and the check after the pause
                // decides.
                if (wasOK)
                {
                    if ((tempmem & 1) != 1)
                    {
                        // Bit0 EFI mode is set in case of a firmware update
                        // BIT1 EFI mode is set in case of a firmware update
                        if (bUpdateLoader)
                        {
                            _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlSwToLdrUpdate, true); // BOOTLOADER_BIT2: Enables firmware update mode
                        }
                        else
                        {
                            _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlJumpToLdr, true); // RUNWARE_BIT13: Enables firmware update mode
                        }
                    }
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                // Each 500 ms pause sits between a register write and the read that checks its
                // effect.
                System.Threading.Thread.Sleep(500);
                // read command register to check mode
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetModuleTypeIdent, out wasOK);

                if (wasOK)
                {
                    // After the pause, the loader path needs bit 1 set and the runware path needs
                    // bit 0 set. A value of 0x0001 therefore passes for runware but fails for the
                    // loader.
                    if (bUpdateLoader)
                    {
                        if ((tempmem & 2) != 2)
                        {
                            // Bit0 EFI mode is set in case of a firmware update
                            // BIT1 EFI mode is set in case of a firmware update
                            NotifyClientOnUpdateProgress(@"[ERROR]: EFI is not in a correct mode");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    else
                    {
                        if ((tempmem & 1) != 1)
                        {
                            // Bit0 EFI mode is set in case of a firmware update
                            // BIT1 EFI mode is set in case of a firmware update
                            NotifyClientOnUpdateProgress(@"[ERROR]: EFI is not in a correct mode");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                System.Threading.Thread.Sleep(500);
                // read flash state register to get confirmation that flash is in flash mode
                NotifyClientOnUpdateProgress(@"Checking flash State before erase.");
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetFlashStatus, out wasOK);

                if (wasOK)
                {
                    if ((tempmem & 0x0000) != 0x0000)
                    {
                        NotifyClientOnUpdateProgress($"[ERROR]: EFI is not in Flash mode! Actual Flash State is 0x{tempmem:X}");
                        updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                        FinalizeUpdate();
                        return;
                    }
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                System.Threading.Thread.Sleep(500);
                // erase flash memory
                NotifyClientOnUpdateProgress(@"Erasing internal EFI Flash.");
                // state >> Bit15: LoaderErase; BIT14 RunwareErase
                if (bUpdateLoader)
                {
                    _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlEraseLdr, true); // LOADER_BIT15
                }
                else
                {
                    _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlEraseRw, true); // RUNWARE_BIT14
                }

                System.Threading.Thread.Sleep(500);
                // after erasing read flash state register to get confirmation that flash is empty
                NotifyClientOnUpdateProgress(@"Checking flash State after erase.");
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetFlashStatus, out wasOK);

                if (wasOK)
                {
                    // BIT15 LoaderConfirmed; BIT14 RunwareConfirmed; BIT7 LoaderWrite; BIT6 RunwareWrite>
                    if (bUpdateLoader)
                    {
                        // Every bit of the mask must be set, and other bits are ignored. A status
                        // of 0x80C0 passes for the loader, since 0x80C0 & 0x8080 is 0x8080. The
                        // same status fails the runware test, because 0x80C0 & 0x4040 is 0x0040.
                        if ((tempmem & 0x8080) != 0x8080)
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: EFI is not in Flash mode! Actual Flash State is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    else
                    {
                        if ((tempmem & 0x4040) != 0x4040)
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: EFI is not in Flash mode! Actual Flash State is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                System.Threading.Thread.Sleep(500);
                // flash pointer should be in the correct state after erasing the flash, test it
                NotifyClientOnUpdateProgress(@"Checking current flash pointer.");
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetFlashAddressLw, out wasOK);

                if (wasOK)
                {
                    // The same all-bits rule applies to the low word of the flash address: the
                    // loader needs 0x4400 and the runware needs 0xC400. A value of 0x4400 passes
                    // only for the loader.
                    if (bUpdateLoader)
                    {
                        if ((tempmem & 0x4400) != 0x4400)
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: wrong flash address (low word)! Actual Flash pointer is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    else
                    {
                        if ((tempmem & 0xC400) != 0xC400)
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: wrong flash address (low word)! Actual Flash pointer is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                //
                // Write Data Stream
                //
                int iii = 0;
                int percentage = 0;

                NotifyClientOnUpdateProgress($"Writing FW file to the flash (data lenght {fileLength})");

                // Advances two bytes at a time and stops when fewer than two remain. With 5 bytes,
                // words go out from offsets 0 and 2 and the fifth byte is not sent.
                for (; (iii + 1) < fileLength; iii += 2)
                {

                    // Progress is the truncated share of bytes already passed. With 1000 bytes,
                    // offset 10 gives 1 and sends "UP1". Each value goes out once when it changes.
                    // UP0 is never sent because percentage starts at 0, and UP100 is never sent
                    // because the offset stays below the length.
                    int inpercentage = (int)(((float)iii / fileLength) * 100.0f);

                    if (inpercentage != percentage)
                    {
                        percentage = inpercentage;
                        NotifyClientOnUpdateProgress($"UP{percentage}");
                    }

                    // The first byte of each pair is always taken as the low byte. The reversal on
                    // big-endian hosts makes ToUInt16 read 0x34, 0x12 as 0x1234 on every platform.
                    byte[] wordBytes = new byte[2] { fwData[iii], fwData[iii + 1] };

                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(wordBytes);
                    }

                    UInt16 dataWord = BitConverter.ToUInt16(wordBytes, 0);

                    // Words are written one after another with no pause; the pointer reads that
                    // follow check where writing ended.
                    _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashData, dataWord, true);
                }

                NotifyClientOnUpdateProgress("Flash write completed");

                // flash pointer low word should be at 16bit position
                NotifyClientOnUpdateProgress(@"Checking flash pointer (low word).");
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetFlashAddressLw, out wasOK);

                if (wasOK)
                {
                    // After writing, the loader path needs the low word to be exactly 0. The
                    // runware path repeats the 0xC400 bit test used before writing.
                    if (bUpdateLoader) 
                    {
                        if (tempmem != 0x0000) // 16 we expect no ticks
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: wrong flash address (low word)! Actual Flash pointer is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    else
                    {
                        if ((tempmem & 0xC400) != 0xC400) // like falsh got erased
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: wrong flash address (low word)! Actual Flash pointer is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                // flash pointer high word
                NotifyClientOnUpdateProgress(@"Checking flash pointer (high word).");
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetFlashAddressHw, out wasOK);

                if (wasOK)
                {
                    // The loader path needs the high word to be exactly 0, while the runware path
                    // needs only bit 0 set. A high word of 0x0003 therefore passes for runware.
                    if (bUpdateLoader)
                    {
                        if (tempmem != 0x0000)
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: wrong flash address (high word)! Actual Flash pointer is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    else
                    {
                        if ((tempmem & 0x0001) != 0x0001)
                        {
                            NotifyClientOnUpdateProgress($"[ERROR]: wrong flash address (high word)! Actual Flash pointer is 0x{tempmem:X}");
                            updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                            FinalizeUpdate();
                            return;
                        }
                    }
                    
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                // close communication to Base-board
                NotifyClientOnUpdateProgress(@"Closing communication to baseboard.");
                // The end-of-update mask differs by target, and the status is read straight after
                // the write with no pause.
                if (bUpdateLoader)
                {
                    _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlEndUpdateLdr, true);
                }
                else
                {
                    _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlEndUpdateRw, true); // BUS_CLOSE_BIT6
                }



                // waiting for confirmation
                tempmem = _efiInterface.ReadRegister(BaseBoardRegisters.RegOffsetFlashStatus, out wasOK);

                if (wasOK)
                {
                    // Confirmation requires the whole status value to be 0, unlike the bit tests
                    // above. For the loader, the final write switches the device back to run mode.
                    if (tempmem != 0x0000)
                    {
                        NotifyClientOnUpdateProgress($"[ERROR]: Actual Flash State is 0x{tempmem:X}");
                        updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                        FinalizeUpdate();
                        return;
                    }
                }
                else
                {
                    NotifyClientOnUpdateProgress(@"[ERROR]: Not able to read state of register");
                    updateState = UpdateStates.UPDATE_ERROR_PACKAGE_ERROR;
                    FinalizeUpdate();
                    return;
                }

                // finish update progress
                if (bUpdateLoader)
                {
                    // reset loader
                    _efiInterface.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlSwToRun, true);
                }

            }
            else
            {
                // No register is written on this path, and the run still ends as UPDATE_OK.
                NotifyClientOnUpdateProgress(@"Upgrade not necessary. CRC is identical");
            }

            // Reached after a full flash sequence, or when no flash was needed.
            updateState = UpdateStates.UPDATE_OK;
            FinalizeUpdate();
        } // of PerformFirmwareUpdate



        #region IPC

        // PROPERTIES
        public UpdateStates updateState { get; private set; }
        /// <summary>
        /// The worker reads these flags at many steps during a run. The command pipe sets them only
        /// after checking UpdateInProgress, so they do not change mid-run through that path.
        /// </summary>
        public bool bUpdateLoader { get; set; }
        public bool bForceUpdate { get; set; }

        // PRIVATE METHODS
        private static byte[] ReadFully(Stream input)
        {
            // Copies in 16 KiB chunks until Read returns 0, then returns an array exactly as long
            // as the data. The caller closes the input stream.
            byte[] buffer = new byte[16 * 1024];

            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }

        private void NotifyClientOnUpdateProgress(string message)
        {
            if (_notifier != null)
            {
                _notifier.SendNotificationToClient(message);
            }
        }

        /// <summary>
        /// Any updateState other than the enum's zero value is reported as a failure before the
        /// flag is cleared. Every caller sets updateState first, so the reported value belongs to
        /// the current run. FW_DONE is always the last message of a run.
        /// </summary>
        private void FinalizeUpdate()
        {
            if (updateState != 0)
            {
                NotifyClientOnUpdateProgress($"EFI FW Update FAILED with state: {updateState}");
            }

            _efiInterface.UpdateInProgress = false;
            NotifyClientOnUpdateProgress("FW_DONE");
        }

        #endregion // IPC

        #region CRC16

        /// <summary>
        /// Starts with a zero register and feeds each byte least significant bit first. When the
        /// low register bit differs from the data bit, the branch amounts to crc = (crc &gt;&gt; 1)
        /// ^ 0x8408. This holds because the shifted value never has bit 15 set, so the OR with
        /// 0x8000 acts as an XOR. An empty array skips both loops and returns 0.
        /// </summary>
        private ushort calcCRC_CCITT(byte[] puiBuf)
        {
            ushort transactionResult;
            ushort currByte;
            ushort bitCount;
            uint uiX;
            ushort crc;

            uiX = 0;
            crc = 0; //Initial value
            int length = puiBuf.Length;
            if (length > 0)
            {
                do
                {
                    currByte = puiBuf[uiX++];
                    bitCount = 8;
                    do
                    {
                        /* this code is equal to: "if ((crc & 0x8000) > 0)"
                           and "crc = (crc << 1) ^ CCITT_POLYNOM_12"
                        */

                        transactionResult = (ushort)((crc ^ currByte) & 0x0001);

                        if ((transactionResult) > 0)
                        {
                            crc ^= 0x0810; // xor with CCITT_POLYNOM reversed
                            crc >>= 1;
                            crc |= 0x8000;
                        }
                        else
                        {
                            crc >>= 1;
                        }

                        currByte >>= 1; //Next bit
                    }
                    while (--bitCount != 0);
                }
                while (--length > 0);

                // reverse result
                ushort resultBits = crc;
                // Reverses the 16 result bits, so a register of 0x0001 is returned as 0x8000 and
                // 0x8408 as 0x1021.
                crc = 0;

                for (int j = 0; j < 16; j++)
                {
                    if (1 == (resultBits % 2))
                    {
                        crc |= (ushort)(1 << (15 - j));
                    }
                    resultBits >>= 1;
                }
            }
            return crc;
        }

        #endregion // CRC16
    }
}

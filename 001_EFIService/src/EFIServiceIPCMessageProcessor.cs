/*
 * Turns a raw command string into a call on one handler from a fixed set, then exposes that
 * handler's reply and extra flags. The caller sets CommandString, calls Process and then reads
 * Reply and iExtraFlags. The setter normalises case and surrounding whitespace. Process splits the
 * text into tokens, and the first token selects the handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;

namespace EFIService
{
    public class EFIServiceIPCMessageProcessor
    {
        /// <summary>
        /// The setter throws EFIIPCProtocolException for null and otherwise stores the text
        /// upper-cased and trimmed, so " led:on " becomes "LED:ON". The getter is private.
        /// </summary>
        public string CommandString
        {
            private get { return _commmandString; }
            set
            {
                if (value == null)
                {
                    throw new EFIIPCProtocolException(@"[ERROR]: Processor: Message string has not been supplied!");
                }

                string cmd = value.ToUpper();
                cmd = cmd.Trim();
                _commmandString = cmd;
            }
        }
        private string _commmandString;
        public string Reply { get; private set; }
        public int iExtraFlags { get; protected set; }

        /// <summary>
        /// Keys must be upper case to match the normalised header. Each handler is one instance
        /// reused for every request. Several keys share a handler type or a group, and every
        /// handler receives the full token array, including the header.
        /// </summary>
        Dictionary<string, EFIServiceIPCMessage> _ipcMessageDict = new Dictionary<string, EFIServiceIPCMessage>()
        {
            {"BASIC", new EFIServiceGenericMessage(){ _groupID = EFICommandGroup.Generic } },
            {"LED", new EFIServiceLedMessage(){ _groupID = EFICommandGroup.LED } },
            {"BAT", new EFIServiceBatteryMessage() { _groupID = EFICommandGroup.Battery } },
            {"EXT", new EFIServiceExtSupplyMessage() { _groupID = EFICommandGroup.ExtSupply } },
            {"PWRSELECT", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.PowerSelect } },
            {"PWRSOURCE", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.PowerSource, _readonly = true } },
            {"SYSTEM", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.System } },
            {"WAKEUPTIMER", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.WakeupTimer } },
            {"AUTORUN", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.AutoRun } },
            {"BATWEAKOFFSET", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.BatteryWeakThreshold } },
            {"BATLOWOFFSET", new EFIServiceControlStatusMessage() { _groupID = EFICommandGroup.BatteryLowThreshold } },
            {"REG", new EFIServiceRegisterMessage() { _groupID = EFICommandGroup.Register } },
            {"VERSION", new EFIServiceGenericMessage() {  _groupID = EFICommandGroup.Generic } },
            {"CLOSE", new EFIServiceGenericMessage() { _groupID = EFICommandGroup.Generic } },

        };
        private string[] CommandSeparators = new string[] { ":", "|" }; // permitted separators

        public EFIServiceIPCMessageProcessor(EFIService efiInterface)
        {
            // provide all the message handlers with working communication interface
            foreach (var xMessageHandlerEntry in _ipcMessageDict)
            {
                // Every handler works on the same EFIService that is passed in here.
                xMessageHandlerEntry.Value._efiInterface = efiInterface;
            }
        }

        public bool Process()
        {
            // Separators are dropped and empty pieces removed, so "BAT||LEVEL:" gives ["BAT",
            // "LEVEL"]. An empty or whitespace-only command yields no tokens.
            string[] szHeader = CommandString.Split(CommandSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (szHeader.Length == 0)
            {
                Reply = @"[ERROR]: Processor: Message string cannot be interpreted!";
                return false;
            }

            if(!_ipcMessageDict.ContainsKey(szHeader[0]))
            {
                Reply = $@"[ERROR]: Processor: Unknown Command {szHeader[0]}!";
                return false;
            }

            // The return value comes from the handler, and Reply and iExtraFlags are copied from
            // it. On the two error paths above, iExtraFlags keeps its value from the previous
            // request.
            bool bTemp = _ipcMessageDict[szHeader[0]].Process(szHeader);
            Reply = _ipcMessageDict[szHeader[0]].Reply;
            iExtraFlags = _ipcMessageDict[szHeader[0]].iExtraFlags;

            return bTemp;
        }
    }
}

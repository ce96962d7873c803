/*
 * Declares the system health elements and the result codes of a firmware update.
 */
namespace EFIService
{
    #region Virtual Peripheral Enums

    public enum SystemHealthElement
    {
        EFIRunningMode = 0x0000000
        , FPGAReady = 0x0000001
        , HPSReady = 0x0000002
        , SYMELORReady = 0x0000003
    }

    public enum UpdateStates : int
    {
        /// <summary>
        /// The codes are explicit from 0 to 10, and only UPDATE_OK is 0, so any nonzero result is
        /// an update error.
        /// </summary>
        UPDATE_OK = 0
        ,UPDATE_ERROR_START_FIRMWARE_NOK = 1
        ,UPDATE_ERROR_SETTING_HASHCODE_NOK = 2
        ,UPDATE_ERROR_CLOSING_TRANSFER_NOK = 3
        ,UPDATE_ERROR_INFORM_PACK_LEN_NOK = 4
        ,UPDATE_ERROR_BEGIN_UPDATE_NOK = 5
        ,UPDATE_ERROR_FIRMWARE_REFUSED = 6
        ,UPDATE_ERROR_GENERAL_NOK = 7
        ,UPDATE_ERROR_COM_OPEN_NOK = 8
        ,UPDATE_ERROR_PACKAGE_PATH_NOK = 9
        ,UPDATE_ERROR_PACKAGE_ERROR = 10
    }

    #endregion
}

using System.Windows.Forms;
using System.Xml.Serialization;
using RotaryStage;
using UrgLidar;

namespace Lidar3DScanner
{
    public enum LiDAR3D_STATUS
    {
        /// <summary>
        /// Only this member has an explicit value, so IDLE becomes 0, DONE 1, CMD 2 and SCANNING 3;
        /// a zero-initialized field reads as IDLE, not OFFLINE.
        /// </summary>
        LiDAR3D_STATUS_OFFLINE = -1,
        LiDAR3D_STATUS_IDLE,
        LiDAR3D_STATUS_DONE,
        LiDAR3D_STATUS_CMD,
        LiDAR3D_STATUS_SCANNING
    }
}

namespace RotaryStage
{
    /// <summary>Results of the <c>RotaryStage</c> Library APIs.</summary>
    public enum RotaryStageResult
    {
        /// <summary>Request was successful</summary>
        RET_SUCCESS,
        /// <summary>Argument was invalid in the call to APIs</summary>
        RET_ARGUMENT_ERR,
        /// <summary>Cancel to reopen a connection</summary>
        RET_REOPEN_CANCEL,
        /// <summary>Failed in openning the COM port</summary>
        RET_COMP_OPEN_FAIL,
        /// <summary>Failed in ping to DTU IP Address</summary>
        RET_DTU_PING_FAIL,
        /// <summary>Failed in connecting to DTU device</summary>
        RET_DTU_CONNECT_FAIL,
        /// <summary>Not connected</summary>
        RET_NOT_CONNECTED,
        /// <summary>May not got the reply message</summary>
        RET_ADDRESS_ERR,
        /// <summary>Reply frame is too short</summary>
        RET_REPLY_SHORT_FRMAE,
        /// <summary>Reply is not the expected format</summary>
        RET_REPLY_BAD_FORMAT,
        /// <summary>There is IO conflict</summary>
        RET_IO_CONFLICT,
        /// <summary>Is still moving</summary>
        RET_ON_MOVING
    }
}

namespace RotaryStage
{
    public enum RsConnectType
    {
        /// <summary>
        /// Implicit numbering makes OFFLINE 0 and the default; the first three members have the
        /// same values as those of UrgConnectType.
        /// </summary>
        CONNECT_OFFLINE,
        CONNECT_COM_PORT,
        CONNECT_NET_TCP,
        CONNECT_NET_UDP
    }
}

namespace RotaryStage
{
    /// <summary>
    /// Motion status of the rotary stage.
    /// </summary>
    public enum RsMotionStatus
    {
        MOT_ERROR = -100,
        MOT_HALT_REACHED = -1,
        /// <summary>
        /// Numbering restarts after -1, so MOT_HALT is 0 and the default value, ACCELATING 1,
        /// STEADY 2, DECELATING 3 and MOT_END 4; both negative members lie outside that run.
        /// </summary>
        MOT_HALT,
        MOT_ACCELATING,
        MOT_STEADY,
        MOT_DECELATING,
        MOT_END
    }
}

namespace UrgLidar
{
    /// <summary>Connection type.</summary>
    public enum UrgConnectType
    {
        /// <summary>Not connected</summary>
        CONNECT_OFFLINE,
        /// <summary>Connected to COM port</summary>
        CONNECT_COM_PORT,
        /// <summary>Connected via TCP/IP</summary>
        CONNECT_NET_TCP
    }
}

namespace UrgLidar
{
    /// <summary>Results of the <c>UrgLidar</c> APIs.</summary>
    public enum UrgLidarResult
    {
        /// <summary>Request was successful</summary>
        RET_SUCCESS,

        /// <summary>Argument was invalid</summary>
        RET_INVALID_ARGUMENT,
        /// <summary>Press the cancle button to reopen connection</summary>
        RET_REOPEN_CANCEL,
        /// <summary>Failed in ping to IP Address</summary>
        RET_NET_PING_FAIL,
        /// <summary>Failed in connecting to Net device</summary>
        RET_NET_CONNECT_FAIL,
        /// <summary>Failed in openning the COM port</summary>
        RET_COMP_OPEN_FAIL,
        /// <summary>No connected</summary>
        RET_NOT_CONNECTED,
        /// <summary>No reply to a command within max time</summary>
        RET_REPLY_TIMEOUT,
        /// <summary>None status available</summary>
        RET_REPLY_STATUS_BAD,
        /// <summary>Reponse with bad status</summary>
        RET_REPLY_STATUS_ERROR,
        /// <summary>No new scanning data</summary>
        RET_REPLY_NOPACKET,
        /// <summary>Error in the reply of an ECHO command</summary>
        RET_REPLY_BAD_PARAMS,
        /// <summary>Error in the checksum</summary>
        RET_CHECKSUM_ERROR,
        /// <summary>Data is not enough</summary>
        RET_DECODE_SHORT,
        /// <summary>Confilct with other I/O requests</summary>
        RET_IO_CONFLICT,
        /// <summary>Not in scanning mode</summary>
        RET_LIDARSTATUS_BAD
    }
}

namespace UrgLidar
{
    /// <summary>
    /// Status of the connection.
    /// </summary>
    public enum UrgLidarStatus
    {
        /// <summary>
        /// Values are set explicitly, so reordering members keeps them; OFFLINE is 0 and therefore
        /// the default value.
        /// </summary>
        STATUS_OFFLINE = 0x0,
        STATUS_IDLE = 0x1,
        STATUS_LASER_ON = 0x2,
        STATUS_CONT_SCANNING = 0x3,
        STATUS_TM_MODE = 0x4,
        STATUS_TRANSIENT = 0x5
    }
}

namespace Lidar3DScanner
{
    internal enum LiDAR_Type
    {
        LiDAR_Type_none,
        LiDAR_Type_3D,
        LiDAR_Type_multiecho,
        LiDAR_Type_RGB,
        LiDAR_Type_4D,
        /// <summary>
        /// Takes 5, one past the last type; a member inserted before it shifts this value and every
        /// one after it.
        /// </summary>
        LiDAR_Type_end
    }
}

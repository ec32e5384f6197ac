/*
 * Command ids carried in UDP packets and used by the file broadcaster's dispatch: directory and
 * file transfer in the 100s, streams in the 120s and 130s, abort and error at 998 and 999.
 */
namespace SecurityToolkit.UDP
{
    public enum eCommands : int
    {
        eNone = -1,
        eKeepAlive = 0,
        eWhoAmI = 1,
        eDirRequest = 100,
        eDirResponse = 101,
        eFileDownloadRequest = 110,
        eFileDownloadResponse = 111,
        eFileChunkRequest = 112,
        eFileChunkResponse = 113,
        eFileEndResponse = 114,
        eVideoStreamRequest = 120,
        eVideoFrameResponse = 121,
        eAudioStreamRequest = 130,
        eAudioFrameResponse = 131,
        eCustomData = 997,
        eAbort = 998,
        eError = 999
    }
}

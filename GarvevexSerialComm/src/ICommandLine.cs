/*
 * Declares how a text console on a SerialPort is driven: commands sent with or without their echo
 * or response read back, waits for one of several strings, login with UserName and Password, a
 * password command, and recording that can be started, stopped or restarted.
 */
namespace Garvevex.SerialComm
{
    /// <summary>
    /// A text console session over a SerialPort (implemented by Garvevex.Xpert.CommandLine).
    /// </summary>
    public interface ICommandLine
    {
        SerialPort Port { get; set; }
        bool Cancel { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        string LoginPrompt { get; }
        void Output(string str);
        void OutputNoTrace(string str);
        bool CommandNoResponse(string strCmd);
        bool ReadEcho(string strCmd);
        bool Command(string strCmd);
        bool Command(string strCmd, ref string strResp);
        bool ReadResponse(ref string response);
        int WaitFor(string[] strs);
        bool Command(string strCmd, string strResp);
        int Command(string strCmd, string[] strResps);
        bool Login();
        bool CommandPassword(string password);
        bool StartRecording();
        bool StopRecording();
        bool RestartRecording();
    }
}

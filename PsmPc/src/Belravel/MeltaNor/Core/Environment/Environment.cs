/*
 * Status enums, layout options and a small memory record for system dialogs, input and networking.
 */
namespace Belravel.MeltaNor.Core.Environment
{
    public enum CommonDialogResult : uint { OK = 0, Canceled = 1, Aborted = 2, Error = 3 }
    public enum CommonDialogState : uint { None = 0, Running = 1, Finished = 2 }

    public enum GamePadButtonMeaning : uint { CrossIsEnter = 0, CircleIsEnter = 1 }

    /// <summary>
    /// State reports where the dialog is in its run (none, running, finished) and Result reports
    /// how it ended, once Open has been called.
    /// </summary>
    public interface ICommonDialog
    {
        void Open();
        void Abort();
        CommonDialogState State { get; }
        CommonDialogResult Result { get; }
    }

    public enum TextInputMode : uint { Normal = 0, BasicLatin = 1, Password = 2 }
    public enum YesNoLayout : uint { YesIsLeft = 0, YesIsRight = 1 }
    public enum NetworkInterfaceType : uint { Ethernet = 0, Wireless80211 = 1, MobileBroadband = 2 }
    internal enum CommonDialogType : uint { Reserved0 = 0, TextInput = 1 }
    /// <summary>
    /// Holds the total, free and used byte counts together with a free-text details string.
    /// </summary>
    internal struct MemoryUsage { public long total, free, used; public string details; }
}

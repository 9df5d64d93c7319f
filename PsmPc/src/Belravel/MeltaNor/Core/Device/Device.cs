/*
 * Camera and location enums, plus a struct that pairs a camera's facing with its preview and
 * picture size lists.
 */
using System.Collections.Generic;

namespace Belravel.MeltaNor.Core.Device
{
    public enum CameraFacing : int { Back = 0, Front = 1 }
    public enum CameraImageFormat : int { Rgb565 = 0, Rgba8888 = 1 }
    public enum CameraState : int { Closed = 0, Stopped = 1, Running = 2, TakingPicture = 3 }
    /// <summary>
    /// Failed is -1, so it is the only negative state; the others count up from 0.
    /// </summary>
    public enum PictureState : int { Idle = 0, Running = 1, Finishied = 2, Failed = -1 }
    /// <summary>
    /// Each device type is one bit, so values can be combined; Unknown uses only the top bit and
    /// never overlaps the others.
    /// </summary>
    [System.Flags] public enum LocationDeviceType : uint { None = 0, Gps = 1u, Wifi = 2u, Cell3G = 4u, Unknown = 0x80000000u }
    public struct CameraInfo { public CameraFacing Facing; public List<CameraSize> SupportedPreviewSizes; public List<CameraSize> SupportedPictureSizes; }
}

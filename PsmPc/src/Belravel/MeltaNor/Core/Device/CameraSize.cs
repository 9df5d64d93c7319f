/*
 * A camera size as a plain width and height pair.
 */
namespace Belravel.MeltaNor.Core.Device
{
    public struct CameraSize { public int Width, Height; }
}

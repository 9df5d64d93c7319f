/*
 * Enums choosing an image's pixel layout and a font's face.
 */
namespace Belravel.MeltaNor.Core.Imaging
{
    /// <summary>
    /// A keeps one alpha byte per pixel; Rgba keeps four.
    /// </summary>
    public enum ImageMode : uint { Rgba = 0, A = 1 }
    [System.Flags] public enum FontStyle : uint { Regular = 0, Bold = 1 }
    public enum FontAlias : uint { System = 0 }
}

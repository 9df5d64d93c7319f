namespace Belravel.MeltaNor.HighLevel.UI
{
    /// <summary>
    /// The UI's textures, one a path.
    /// </summary>
    public static class AssetManager
    {
        public static void UnloadTexture(string path) {
        }
    }
}

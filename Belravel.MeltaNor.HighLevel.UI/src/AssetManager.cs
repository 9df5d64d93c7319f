/*
 * Caches textures by path. LoadTexture builds a Texture2D without mipmaps on a path's first
 * request and returns that same instance on later requests. UnloadTexture removes the entry and
 * disposes it, so the next load reads the file again.
 */
using System.Collections.Generic;
using Belravel.MeltaNor.Core.Graphics;

namespace Belravel.MeltaNor.HighLevel.UI
{
    /// <summary>
    /// The UI's textures, one a path, loaded on first use.
    /// </summary>
    public static class AssetManager
    {
        public static Texture2D LoadTexture(string path) {
            if (!textures.TryGetValue(path, out var texture)) {
                texture = new Texture2D(path, false);
                textures.Add(path, texture);
            }
            return texture;
        }

        public static void UnloadTexture(string path) {
            if (textures.Remove(path, out var texture)) {
                texture.Dispose();
            }
        }

        static Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    }
}

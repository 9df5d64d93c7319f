/*
 * Tracks how many users each image path has, and CullUnusedImages unloads the texture of any path
 * whose count has dropped to zero or below, then forgets that path.
 */
using System.Collections.Generic;

namespace Belravel.MeltaNor.HighLevel.UI
{
    public static class ImageAssetTracker 
    {
        internal static void registerImageUse(string path) {
            if (!imgUseCount.ContainsKey(path)) {
                imgUseCount.Add(path, 1);
            } else {
                imgUseCount[path]++;
            }
        }

        internal static void unregisterImageUse(string path) {
            // The path must already be registered, because the dictionary indexer throws for an
            // unknown key.
            imgUseCount[path]--;
        }
        
        public static void CullUnusedImages() {
            // Keys are removed after the loop, because removing them while enumerating the
            // dictionary would invalidate the enumerator.
            var removalList = new List<string>();
            foreach (KeyValuePair<string, int> kvp in imgUseCount) {
                if (kvp.Value <= 0) {
                    removalList.Add(kvp.Key);
                    AssetManager.UnloadTexture(kvp.Key);
                }
            }
            foreach (string key in removalList) {
                imgUseCount.Remove(key);
            }
        }  
        

        static Dictionary<string, int> imgUseCount = new Dictionary<string, int>();
    }
}
